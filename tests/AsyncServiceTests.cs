/*
 * Checks AsyncService's domain-name check, its error reporting and its cancellation, against a
 * local address where every request fails. Each asynchronous test waits on a ManualResetEventSlim
 * set by whichever callback runs. The wait has a timeout, so a lost callback fails the test
 * instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using AsyncServices;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Discovery;
using Xunit;

public class AsyncServiceTests
{
    [Fact]
    public void DomainNameWithoutBackslashIsRefused()
    {
        // Every constructor overload rejects a domain name with no backslash before any request is
        // made.
        Assert.Throws<FormatException>(() => new AsyncService("127.0.0.1", "user", "pass"));
        Assert.Throws<FormatException>(() => new AsyncService("127.0.0.1", "user", "pass", true));
        Assert.Throws<FormatException>(() => new AsyncService("127.0.0.1", "user", "pass", false, 1));
    }

    [Fact]
    public void ExecuteBeforeInitializeServiceReachesExceptionHandler()
    {
        var service = new AsyncService("127.0.0.1", @"domain\user", "pass");
        Exception caught = null;
        var done = new ManualResetEventSlim();
        // InitializeService has not set an organization endpoint, so the request can only end in
        // the exception handler.
        service.Execute(new OrganizationRequest("WhoAmI"), response => done.Set(), ex => { caught = ex; done.Set(); });

        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        Assert.NotNull(caught);
    }

    [Fact]
    public void ParameteredExecuteHandsParametersBackToExceptionHandler()
    {
        var service = new AsyncService("127.0.0.1", @"domain\user", "pass", false);
        var parameters = new object();
        object handedBack = null;
        var done = new ManualResetEventSlim();
        // The very same object must reach the handler, because exportButton_Click relies on it to
        // recover the role.
        service.Execute(new OrganizationRequest("WhoAmI"), (response, p) => done.Set(), (ex, p) => { handedBack = p; done.Set(); }, parameters);

        Assert.True(done.Wait(TimeSpan.FromSeconds(30)));
        Assert.Same(parameters, handedBack);
    }

    [Fact]
    public void DiscoveryExecuteAgainstAbsentServerReachesExceptionHandler()
    {
        // Port 1 on this machine has nothing listening.
        var service = new AsyncService("127.0.0.1", @"domain\user", "pass", false, 1);
        Exception caught = null;
        var done = new ManualResetEventSlim();
        service.Execute(new RetrieveOrganizationsRequest(), (DiscoveryRequestCallback)(response => done.Set()), ex => { caught = ex; done.Set(); });

        Assert.True(done.Wait(TimeSpan.FromSeconds(60)));
        Assert.NotNull(caught);
    }

    // Holds the workers' completions until the test runs them, as a window's dispatcher does.
    class QueuedContext : SynchronizationContext
    {
        public readonly BlockingCollection<Action> Posted = new BlockingCollection<Action>();
        /// <summary>
        /// Only Post is overridden; Send keeps the base behaviour.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state) { Posted.Add(() => d(state)); }
    }

    [Fact]
    public void CancelAllOperationsStopsTheCallbacksOfRunningRequests()
    {
        var service = new AsyncService("127.0.0.1", @"domain\user", "pass");
        var context = new QueuedContext();
        bool called = false;
        // Both requests are started while this context is current, so their completions are posted
        // to it. It is reset in finally so later tests on this thread don't inherit it.
        SynchronizationContext.SetSynchronizationContext(context);
        try
        {
            service.Execute(new OrganizationRequest("WhoAmI"), response => called = true, ex => called = true);
            service.Execute(new RetrieveOrganizationsRequest(), (DiscoveryRequestCallback)(response => called = true), ex => called = true);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(null);
        }
        // Cancelled before either completion has run, so both queued completions must finish
        // without invoking any callback.
        service.CancelAllOperations();

        // Two completions are expected, one per request. Each runs on the test thread, and called
        // stays false only if cancellation suppressed both.
        for (int i = 0; i < 2; i++)
        {
            Assert.True(context.Posted.TryTake(out Action completed, TimeSpan.FromSeconds(60)));
            completed();
        }
        Assert.False(called);
    }
}
