using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.ServiceModel.Description;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;

namespace AsyncServices
{
    /// <summary>
    /// One instance holds one credential and at most one proxy of each kind, and all of its workers
    /// share them.
    /// </summary>
    public class AsyncService
    {
        #region Connection/Service Members
        private OrganizationServiceProxy _orgService;
        /// <summary>
        /// Returns the proxy created by InitializeService, or null before the first call; both
        /// branches amount to returning the field.
        /// </summary>
        public OrganizationServiceProxy OrganizationService
        {
            get
            {
                if (_orgService != null)
                    return _orgService;

                return null;
            }
        }

        private DiscoveryServiceProxy _discService;
        /// <summary>
        /// Builds the discovery proxy on the first read when all four credential fields are
        /// non-empty, then returns that same instance. _url is never empty after a constructor, so
        /// in practice an empty domain, user or password keeps this returning null. A discovery
        /// request then fails with NullReferenceException, which reaches its exception delegate.
        /// The discovery DoWork handler reads this inside serviceLock, so its workers never build
        /// two proxies.
        /// </summary>
        public DiscoveryServiceProxy DiscoveryService
        {
            get
            {
                if (_discService == null && _username != string.Empty && _password != string.Empty && _domain != string.Empty
                    && _url != string.Empty)
                {
                    var serviceConfiguration = ServiceConfigurationFactory.CreateConfiguration<Microsoft.Xrm.Sdk.Discovery.IDiscoveryService>(
                        new Uri(_url + "/XRMServices/2011/Discovery.svc"));

                    var clientCredentials = new ClientCredentials();
                    clientCredentials.Windows.ClientCredential = new NetworkCredential(_username, _password, _domain);
                    _discService = new DiscoveryServiceProxy(serviceConfiguration, clientCredentials);

                    return _discService;
                }
                if (_discService != null)
                    return _discService;

                return null;
            }
        }

        #endregion

        #region Private Members

        /// <summary>
        /// A constructor sets this once to scheme plus server, and port in the third overload, with
        /// no trailing slash, so the discovery path can be appended.
        /// </summary>
        private string _url = string.Empty;
        private string _username = string.Empty;
        private string _password = string.Empty;
        private string _domain = string.Empty;
        private string _orgname = string.Empty;

        #endregion

        /// <summary>
        /// Tracks workers that are still running, so CancelAllOperations can reach them. A worker
        /// is added before it starts and removed in its completion handler, or by
        /// CancelAllOperations.
        /// </summary>
        List<BackgroundWorker> currentWorkers = new List<BackgroundWorker>();

        /// <summary>
        /// The proxies are not thread-safe, so workers take this lock while they build or use one.
        /// </summary>
        private readonly object serviceLock = new object();

        #region Constructors

        public AsyncService(string Server, string DomainName, string Password)
        {
            _url = "http://" + Server;
            if (DomainName.IndexOf('\\') < 0)
            {
                throw new FormatException("The Value passed for DomainName is not valid.");
            }

            _domain = DomainName.Split('\\')[0];
            _username = DomainName.Split('\\')[1];
            _password = Password;

        }

        /// <summary>
        /// Same as the first constructor, except that SSLSecured chooses https over http.
        /// </summary>
        public AsyncService(string Server, string DomainName, string Password, bool SSLSecured)
        {
            _url = SSLSecured ? "https://" : "http://";
            _url += Server;
            if (DomainName.IndexOf('\\') < 0)
            {
                throw new FormatException("The Value passed for DomainName is not valid.");
            }

            _domain = DomainName.Split('\\')[0];
            _username = DomainName.Split('\\')[1];
            _password = Password;

        }

        public AsyncService(string Server, string DomainName, string Password, bool SSLSecured, int Port)
        {
            _url = SSLSecured ? "https://" : "http://";
            _url += Server + ":" +Port;
            if (DomainName.IndexOf('\\') < 0)
            {
                throw new FormatException("The Value passed for DomainName is not valid.");
            }

            _domain = DomainName.Split('\\')[0];
            _username = DomainName.Split('\\')[1];
            _password = Password;

        }

        /// <summary>
        /// Initializes the service
        /// </summary>
        /// <param name="serviceUrl">Url of the Organization Service</param>
        public void InitializeService(string serviceUrl)
        {
            // Unlike the discovery address, serviceUrl is used exactly as given, so it must be the
            // full organization service endpoint rather than a server name.
            var serviceConfiguration = ServiceConfigurationFactory.CreateConfiguration<IOrganizationService>(
                    new Uri(serviceUrl));

            var clientCredentials = new ClientCredentials();
            clientCredentials.Windows.ClientCredential = new NetworkCredential(_username, _password, _domain);
            // The previous proxy is disposed before it is replaced, so a later call can point this
            // instance at another organization.
            if (_orgService != null)
                _orgService.Dispose();
            _orgService = new OrganizationServiceProxy(serviceConfiguration, clientCredentials);

        }
        #endregion

        #region Class Members

        #region Organization Service Execute

        /// <summary>
        /// Executes the  Request against to the service currently logged in
        /// </summary>
        /// <param name="request">OrganizationRequest with filters and everything needed</param>
        /// <param name="callBack">OrgRequestCallback - Delegate method</param>
        /// <param name="exceptionHandler">ExceptionHandler - Delegate method</param>
        public BackgroundWorker Execute(OrganizationRequest request, OrgRequestCallback callBack, ExceptionHandler exceptionHandler)
        {
            // The returned worker is already running. If InitializeService has not been called,
            // the request fails with NullReferenceException in DoWork and is reported through
            // exceptionHandler.
            System.ComponentModel.BackgroundWorker newOrgWorker = new BackgroundWorker();
            newOrgWorker.WorkerSupportsCancellation = true;
            // The worker is registered before RunWorkerAsync, so a CancelAllOperations that runs
            // right after this call still finds it, and the completion handler's Remove succeeds.
            lock (currentWorkers)
                currentWorkers.Add(newOrgWorker);
            newOrgWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(newOrgWorker__doWorkEventHandlerExecute);
            newOrgWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(newOrgWorker_RunWorkerCompleted);

            // This overload adds no "parameters" key, and that absence later makes both DoWork and
            // the completion handler cast the delegates to OrgRequestCallback and
            // ExceptionHandler.
            Dictionary<string, object> parm = new Dictionary<string, object>();
            parm.Add("callback", callBack);
            parm.Add("request", request);
            parm.Add("exceptionhandle", exceptionHandler);

            // RunWorkerCompleted is raised through the synchronization context that is current at
            // this call, so the delegates run on the UI thread when this is called from one.
            newOrgWorker.RunWorkerAsync(parm);

            return newOrgWorker;
        }

        /// <summary>
        /// Discovery Service Executes the  Request against to the service currently logged in
        /// </summary>
        /// <param name="request">DiscoveryRequest with filters and everything needed</param>
        /// <param name="callBack">DiscoveryRequestCallback - Delegate method</param>
        /// <param name="exceptionHandler">ExceptionHandler - Delegate method</param>
        public BackgroundWorker Execute(Microsoft.Xrm.Sdk.Discovery.DiscoveryRequest request, DiscoveryRequestCallback callBack, ExceptionHandler exceptionHandler)
        {
            // Discovery requests need no InitializeService call, because the worker builds the
            // proxy from the constructor's values.
            System.ComponentModel.BackgroundWorker newDiscWorker = new BackgroundWorker();
            newDiscWorker.WorkerSupportsCancellation = true;
            lock (currentWorkers)
                currentWorkers.Add(newDiscWorker);
            newDiscWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(newDiscWorker__doWorkEventHandlerExecute);
            newDiscWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(newDiscWorker_RunWorkerCompleted);


            // Uses the same dictionary layout as the organization overload, again with no
            // "parameters" key.
            Dictionary<string, object> parm = new Dictionary<string, object>();
            parm.Add("callback", callBack);
            parm.Add("request", request);
            parm.Add("exceptionhandle", exceptionHandler);

            newDiscWorker.RunWorkerAsync(parm);

            return newDiscWorker;
        }

        #endregion

                /// <summary>
        /// Executes the  Request against to the service currently logged in
        /// </summary>
        /// <param name="request">OrganizationRequest with filters and everything needed</param>
        /// <param name="callBack">OrgRequestParameteredCallback - Delegate method</param>
        /// <param name="exceptionHandler">ExceptionParameteredHandler - Delegate method</param>
        /// <param name="parameters">Parameters passed back to the delegate methods</param>
        public BackgroundWorker Execute(OrganizationRequest request, OrgRequestParameteredCallback callBack, ExceptionParameteredHandler exceptionHandler, object parameters)
        {
            // parameters is handed back unchanged to whichever delegate runs, which lets one
            // shared handler tell concurrent requests apart.
            System.ComponentModel.BackgroundWorker newOrgWorker = new BackgroundWorker();
            newOrgWorker.WorkerSupportsCancellation = true;
            lock (currentWorkers)
                currentWorkers.Add(newOrgWorker);
            newOrgWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(newOrgWorker__doWorkEventHandlerExecute);
            newOrgWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(newOrgWorker_RunWorkerCompleted);

            Dictionary<string, object> parm = new Dictionary<string, object>();
            parm.Add("callback", callBack);
            parm.Add("request", request);
            parm.Add("exceptionhandle", exceptionHandler);
            // The key is added even when parameters is null, so a null value still selects the
            // parametered delegate types.
            parm.Add("parameters", parameters);

            newOrgWorker.RunWorkerAsync(parm);

            return newOrgWorker;
        }

        /// <summary>
        /// Discovery Service Executes the  Request against to the service currently logged in
        /// </summary>
        /// <param name="request">DiscoveryRequest with filters and everything needed</param>
        /// <param name="callBack">DiscoveryRequestParameteredCallback - Delegate method</param>
        /// <param name="exceptionHandler">ExceptionParameteredHandler - Delegate method</param>
        /// <param name="parameters">Parameters passed back to the delegate methods</param>
        public BackgroundWorker Execute(Microsoft.Xrm.Sdk.Discovery.DiscoveryRequest request, DiscoveryRequestParameteredCallback callBack, ExceptionParameteredHandler exceptionHandler, object parameters)
        {
            System.ComponentModel.BackgroundWorker newDiscWorker = new BackgroundWorker();
            newDiscWorker.WorkerSupportsCancellation = true;
            lock (currentWorkers)
                currentWorkers.Add(newDiscWorker);
            newDiscWorker.DoWork += new System.ComponentModel.DoWorkEventHandler(newDiscWorker__doWorkEventHandlerExecute);
            newDiscWorker.RunWorkerCompleted += new System.ComponentModel.RunWorkerCompletedEventHandler(newDiscWorker_RunWorkerCompleted);


            Dictionary<string, object> parm = new Dictionary<string, object>();
            parm.Add("callback", callBack);
            parm.Add("request", request);
            parm.Add("exceptionhandle", exceptionHandler);
            // As in the organization overload, the presence of this key, not its value, selects
            // the parametered delegates.
            parm.Add("parameters", parameters);

            newDiscWorker.RunWorkerAsync(parm);

            return newDiscWorker;
        }

        #region Background Worker Methods

        /// <summary>
        /// Unpacks the dictionary built by newOrgWorker__doWorkEventHandlerExecute. An "exception"
        /// key means the exceptionhandle delegate runs; otherwise callback receives "response". A
        /// "parameters" key selects the delegate forms that also receive that object.
        /// </summary>
        private void newOrgWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // A worker that CancelAllOperations has dropped hands nothing back, so neither
            // delegate is called.
            lock (currentWorkers)
                if (!currentWorkers.Remove((BackgroundWorker)sender))
                    return;
            bool hasParameters = false;
            // Past that check e.Result is always set by the DoWork handler, because it catches
            // every exception, so e.Error is not consulted here.
            if (((Dictionary<string, object>)e.Result).ContainsKey("parameters"))
                hasParameters = true;

            // The exception check comes first because a failure after "callback" was stored leaves
            // both keys present.
            if (((Dictionary<string, object>)e.Result).ContainsKey("exception"))
            {
                if (hasParameters)
                {
                    ExceptionParameteredHandler exceptionHandle = (ExceptionParameteredHandler)(((Dictionary<string, object>)e.Result)["exceptionhandle"]);
                    exceptionHandle.Invoke((Exception)((Dictionary<string, object>)e.Result)["exception"], ((Dictionary<string, object>)e.Result)["parameters"]);
                }
                else
                {
                    ExceptionHandler exceptionHandle = (ExceptionHandler)(((Dictionary<string, object>)e.Result)["exceptionhandle"]);
                    exceptionHandle.Invoke((Exception)((Dictionary<string, object>)e.Result)["exception"]);
                }
            }
            else
            {
                if (hasParameters)
                {
                    OrgRequestParameteredCallback callBack =
                        (OrgRequestParameteredCallback)(((Dictionary<string, object>)e.Result)["callback"]);

                    callBack.Invoke((OrganizationResponse)(((Dictionary<string, object>)e.Result)["response"]), ((Dictionary<string, object>)e.Result)["parameters"]);
                }
                else
                {
                    OrgRequestCallback callBack =
                        (OrgRequestCallback)(((Dictionary<string, object>)e.Result)["callback"]);

                    callBack.Invoke((OrganizationResponse)(((Dictionary<string, object>)e.Result)["response"]));
                }
            }

        }

        /// <summary>
        /// Runs on a thread-pool thread. CancellationPending is checked only once, before the
        /// request is sent, so a cancellation that arrives later does not interrupt a request
        /// already executing.
        /// </summary>
        private void newOrgWorker__doWorkEventHandlerExecute(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            if (((BackgroundWorker)sender).CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            // Builds a new dictionary rather than reusing the argument. It ends up holding either
            // callback and response, or exceptionhandle and exception, plus parameters when they
            // were given.
            Dictionary<string, object> returnValues = new Dictionary<string, object>();
            bool hasParameters = false;

            if (((Dictionary<string, object>)e.Argument).ContainsKey("parameters"))
            {
                hasParameters = true;
                // Copied before the try so that the parameters reach the exception delegate as
                // well.
                returnValues.Add("parameters", ((Dictionary<string, object>)e.Argument)["parameters"]);
            }

            try
            {
                OrganizationRequest request = (OrganizationRequest)((Dictionary<string, object>)e.Argument)["request"];
                returnValues.Add("callback", ((Dictionary<string, object>)e.Argument)["callback"]);
                // Every DoWork handler takes serviceLock around its proxy call, so organization
                // and discovery requests from all workers run one at a time.
                lock (serviceLock)
                    returnValues.Add("response", OrganizationService.Execute(request));
                e.Result = returnValues;
            }
            catch (Exception ex)
            {
                // The handler is cast to the type that matches the overload that queued the
                // request, which the "parameters" key signals, so the completion handler's later
                // cast agrees.
                if (hasParameters)
                    returnValues.Add("exceptionhandle", (ExceptionParameteredHandler)((Dictionary<string, object>)e.Argument)["exceptionhandle"]);
                else
                    returnValues.Add("exceptionhandle", (ExceptionHandler)((Dictionary<string, object>)e.Argument)["exceptionhandle"]);

                returnValues.Add("exception", ex);
                e.Result = returnValues;
            }

        }

        /// <summary>
        /// Mirrors newOrgWorker_RunWorkerCompleted, but casts the callback to the discovery
        /// delegate types and the response to DiscoveryResponse.
        /// </summary>
        private void newDiscWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            // A worker that CancelAllOperations has dropped hands nothing back, so neither
            // delegate is called.
            lock (currentWorkers)
                if (!currentWorkers.Remove((BackgroundWorker)sender))
                    return;
            bool hasParameters = false;
            if (((Dictionary<string, object>)e.Result).ContainsKey("parameters"))
                hasParameters = true;

            if (((Dictionary<string, object>)e.Result).ContainsKey("exception"))
            {
                if (hasParameters)
                {
                    ExceptionParameteredHandler exceptionHandle = (ExceptionParameteredHandler)(((Dictionary<string, object>)e.Result)["exceptionhandle"]);
                    exceptionHandle.Invoke((Exception)((Dictionary<string, object>)e.Result)["exception"], ((Dictionary<string, object>)e.Result)["parameters"]);
                }
                else
                {
                    ExceptionHandler exceptionHandle = (ExceptionHandler)(((Dictionary<string, object>)e.Result)["exceptionhandle"]);
                    exceptionHandle.Invoke((Exception)((Dictionary<string, object>)e.Result)["exception"]);
                }
            }
            else
            {
                if (hasParameters)
                {
                    DiscoveryRequestParameteredCallback callBack =
                        (DiscoveryRequestParameteredCallback)(((Dictionary<string, object>)e.Result)["callback"]);

                    callBack.Invoke((Microsoft.Xrm.Sdk.Discovery.DiscoveryResponse)(((Dictionary<string, object>)e.Result)["response"]), ((Dictionary<string, object>)e.Result)["parameters"]);
                }
                else
                {
                    DiscoveryRequestCallback callBack =
                        (DiscoveryRequestCallback)(((Dictionary<string, object>)e.Result)["callback"]);

                    callBack.Invoke((Microsoft.Xrm.Sdk.Discovery.DiscoveryResponse)(((Dictionary<string, object>)e.Result)["response"]));
                }
            }
        }

        /// <summary>
        /// Mirrors the organization DoWork handler, with the same single cancellation check and the
        /// same result layout.
        /// </summary>
        private void newDiscWorker__doWorkEventHandlerExecute(object sender, System.ComponentModel.DoWorkEventArgs e)
        {
            if (((BackgroundWorker)sender).CancellationPending)
            {
                e.Cancel = true;
                return;
            }
            Dictionary<string, object> returnValues = new Dictionary<string, object>();
            bool hasParameters = false;

            if (((Dictionary<string, object>)e.Argument).ContainsKey("parameters"))
            {
                hasParameters = true;
                returnValues.Add("parameters", ((Dictionary<string, object>)e.Argument)["parameters"]);
            }
           
            try
            {
                Microsoft.Xrm.Sdk.Discovery.DiscoveryRequest request = (Microsoft.Xrm.Sdk.Discovery.DiscoveryRequest)((Dictionary<string, object>)e.Argument)["request"];
                returnValues.Add("callback", ((Dictionary<string, object>)e.Argument)["callback"]);
                // Reading DiscoveryService here also creates the proxy on first use, inside the
                // lock.
                lock (serviceLock)
                    returnValues.Add("response", DiscoveryService.Execute(request));

                e.Result = returnValues;
            }
            catch (Exception ex)
            {
                if (hasParameters)
                    returnValues.Add("exceptionhandle", (ExceptionParameteredHandler)((Dictionary<string, object>)e.Argument)["exceptionhandle"]);
                else
                    returnValues.Add("exceptionhandle", (ExceptionHandler)((Dictionary<string, object>)e.Argument)["exceptionhandle"]);

                returnValues.Add("exception", ex);
                e.Result = returnValues;
            }

        }
        #endregion
        /// <summary>
        /// Cancels all operations currently in progress
        /// </summary>
        public void CancelAllOperations()
        {
            // CancelAsync only sets CancellationPending, which DoWork checks once before sending
            // its request, so a request already in flight still completes. Its completion handler
            // then finds the worker missing from the list and calls no delegate.
            lock (currentWorkers)
            {
                foreach (BackgroundWorker worker in currentWorkers)
                {
                    worker.CancelAsync();
                    worker.Dispose();
                }
                // The list is cleared after the loop because a List cannot be changed while
                // foreach walks it. Workers started afterwards are tracked again as usual.
                currentWorkers.Clear();
            }
        }
        #endregion
    }
}
