using System;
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
}
