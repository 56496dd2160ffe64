/*
 * Advertises this peer and finds other peers over DNS-SD, with one Bonjour event manager shared by
 * every operation. Publish starts a TCP listener and registers the service on the port that
 * listener actually bound. Search browses for the same type and reports each found service, except
 * one with this instance's own name, to the delegate as a NetService. Resolving a peer takes two
 * steps: a resolve gives its host name and port, then an A-record query on that host gives its
 * address, and the completion stored under the service name is called. Each resolve is waited on
 * with a timeout and retried a fixed number of times.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;

using Bonjour;
using Tinker.Kit;

using NLog;
using static NLog.LogManager;

namespace Tinker.PeerNetwork
{
    /**
     * Discovery class wraps around the Bonjour library that provides the 
     * capability for service discovery.
     * */
    partial class Discovery : ITcpServerDelegate
    {
        public const String BONJOUR_SERVICE_TYPE = "_PasteDrive._tcp";
        public const String BONJOUR_SERVICE_DOMAIN = "local.";

        public const String TXTRECORD_KEY_TIMESTAMP = "ts";
        /// <summary>
        /// Sent to the delegate's DiscoveryOperationFailed when a name's resolve has timed out on
        /// every allowed attempt.
        /// </summary>
        public const String RESOLVE_RECOVERY_ERROR = "resolve.recovery.error";

        public string Name { get; private set; }
        public string Type { get; private set; }
        public string Domain { get; private set; }
        public ushort Port { get; private set; }

        private static Logger logger = GetLogger("Discovery");

        /// <summary>
        /// Shared by the browser, the publisher and every resolver, so whichever handlers are
        /// attached to it decide which events from all three operations this class sees.
        /// </summary>
        private DNSSDEventManager eventManager = null;
        private DNSSDService service = null;

        /// <summary>
        /// Handle of the running browse; StopSearch stops it and each Search replaces it.
        /// </summary>
        private DNSSDService browser = null;

        /// <summary>
        /// Handle of the service registration; StopPublish stops it.
        /// </summary>
        private DNSSDService publisher = null;
        private DNSSDService resolver = null;

        private IDiscoveryDelegate discoveryDelegate = null;

        private TcpServer tcpServer = null;

        /// <summary>
        /// Keyed by host name. It holds the service name and port from the resolve step until the
        /// address query for that host answers.
        /// </summary>
        private Dictionary<string, ResolvingService> resolvingServices = null;

        private const int RESOLVE_TIMEOUT_MS = 5000;      // 5 secs
        /// <summary>
        /// With this value a name gets a first try and three retries, so four waits of
        /// RESOLVE_TIMEOUT_MS before its completion fails.
        /// </summary>
        private const int MAX_NUMBER_OF_RESOLVE_RETRY = 3;

        /// <summary>
        /// Keyed by service name, it counts the retries made after timeouts. An entry exists only
        /// while a resolve for that name keeps timing out.
        /// </summary>
        private Dictionary<string, int> resolveRetries = null;

        /// <summary>
        /// Every resolve wait and retry task is started on this scheduler, with the token of
        /// resolveCancelSource.
        /// </summary>
        private QueuedTaskScheduler resolveTask = null;
        private System.Threading.CancellationTokenSource resolveCancelSource = null;
        /// <summary>
        /// Set by a query answer for the name being resolved or by a resolve exception, and reset
        /// after each wait.
        /// </summary>
        private System.Threading.ManualResetEvent resolveSignal = null;
        /// <summary>
        /// Name handed to the latest resolver. An address answer ends the current wait only if it
        /// is for this name.
        /// </summary>
        private string resolvingName = null;
        /// <summary>
        /// Holds, per service name, the context dictionary with the caller's completion. It is
        /// cleared once that completion has been called.
        /// </summary>
        private ContextHelper resolveContext = null;

        /// <summary>
        /// Guards the searching, researching, publishing and republishing flags. Research and
        /// Republish call Search and Publish while holding it, which the reentrant lock allows; the
        /// resolve tables use their own locks.
        /// </summary>
        private readonly object syncLock = new Object();
        private bool searching = false;
        private bool researching = false;
        private bool publishing = false;
        private bool republishing = false;

        /// <summary>
        /// Partial result of a resolve, kept between the resolve event and the address answer.
        /// </summary>
        private class ResolvingService
        {
            internal ResolvingService() { }

            internal string Name { get; set; }
            internal ushort Port { get; set; }
        }

        /// <summary>
        /// On failure the address is null and the port is 0.
        /// </summary>
        public delegate void DiscoveryResolvedCompletion(bool success, string name, IPAddress ipAddress, ushort port);

        /// <summary>
        /// These flags make the Register and Unregister methods idempotent, so each handler is
        /// attached at most once.
        /// </summary>
        private bool browserEventsRegistered = false;
        private bool publisherEventsRegistered = false;

        internal Discovery(string name, string type, string domain, ushort port, IDiscoveryDelegate discoveryDelegate)
        {
            Name = name;
            Type = type;
            Domain = domain;
            Port = port;
            this.discoveryDelegate = discoveryDelegate;

            // This one object starts the browse and the registration, while each resolve creates a
            // DNSSDService of its own.
            service = new DNSSDService();
            eventManager = new DNSSDEventManager();

            resolvingServices = new Dictionary<string, ResolvingService>();
            resolveRetries = new Dictionary<string, int>();

            resolveTask = new QueuedTaskScheduler(System.Threading.Tasks.TaskScheduler.Default, 1);
            resolveCancelSource = new System.Threading.CancellationTokenSource();
            // Starts unsignalled; HandleResolve waits on it and resets it after each wait.
            resolveSignal = new System.Threading.ManualResetEvent(false);
            resolveContext = new ContextHelper();
        }

        internal void Search()
        {
            bool fail = false;
            string error = null;
            lock (syncLock)
            {
                if (string.IsNullOrEmpty(Domain) || string.IsNullOrEmpty(Type))
                {
                    logger.Warn("Discovery ({0}) FAILED to search as service domain/type is null", GetHashCode());
                    return;
                }

                // A second call while browsing is ignored and makes no delegate call.
                if (searching)
                {
                    logger.Debug("Discovery ({0}) SKIPPED searching for service type ({1}) as it's in the middle of searching", GetHashCode(), Type);
                    return;
                }

                logger.Debug("Discovery ({0}) will start searching", GetHashCode());
                // The flag and handlers are set before Browse is called and rolled back if it
                // throws, so a failed search leaves the instance able to search again.
                searching = true;
                RegisterBrowserEvents();

                try
                {
                    browser = service.Browse(0, 0, Type, Domain, eventManager);
                }
                catch(Exception e)
                {
                    searching = false;
                    UnregisterBrowserEvents();

                    fail = true;
                    error = e.Message;

                    logger.Warn("Discovery ({0}) FAILED to search for service type ({1}) due to {2}", GetHashCode(), Type, e.Message);
                }
            }

            // Delegate calls are made after this method's lock is released; when called from
            // Research, the caller still holds the lock.
            if (this.discoveryDelegate != null)
            {
                if (fail)
                {
                    discoveryDelegate.DiscoveryDidNotSearch(this, error);
                }
                else
                {
                    discoveryDelegate.DiscoveryWillSearch(this);
                }
            }
        }

        internal void StopSearch()
        {
            lock (syncLock)
            {
                // Calling it when not searching only logs a warning, and no DidStopSearch is sent.
                if (!searching)
                {
                    logger.Warn("Discovery ({0}) SKIPPED stop searching for service type ({1}) as it's not searching", GetHashCode(), Type);
                    return;
                }

                logger.Debug("Discovery ({0}) will stop searching", GetHashCode());
                // The handlers are detached before the browse stops, so no further found, lost,
                // resolve or address events reach this instance, and any resolve still waiting
                // ends by timeout.
                UnregisterBrowserEvents();
                browser.Stop();
                searching = false;
            }

            if (discoveryDelegate != null)
            {
                discoveryDelegate.DiscoveryDidStopSearch(this);
            }
        }

        /// <summary>
        /// Stops any running browse and browses again. The researching flag skips calls made while
        /// one is in progress, such as from a delegate callback of the stop.
        /// </summary>
        internal void Research()
        {
            lock(syncLock)
            {
                if (researching)
                {
                    logger.Warn("Discovery ({0}) SKIPPED researching for service type ({1}) as it's in the middle of researching", GetHashCode(), Type);
                    return;
                }

                logger.Debug("Discovery ({0}) will research for service type ({1})", GetHashCode(), Type);
                // Without a running search it simply starts one.
                if (searching)
                {
                    researching = true;
                    StopSearch();           
                }

                Search();
                researching = false;
            }
        }

        internal void Publish()
        {
            bool fail = false;
            string error = null;

            lock (syncLock)
            {
                // Publishing needs a name; Type and Domain are not checked here.
                if (string.IsNullOrEmpty(Name))
                {
                    logger.Warn("Discovery ({0}) FAILED to publish as service name is null", GetHashCode());
                    return;
                }

                if (publishing)
                {
                    logger.Warn("Discovery ({0}) SKIPPED publishing service ({1}) as it's in the middle of publishing", GetHashCode(), Name);
                    return;
                }

                logger.Debug("Discovery ({0}) will start publishing", GetHashCode());
                // The TCP server starts first because the registration advertises the port the
                // listener bound, not the Port property. With Port 0 that is a port the system
                // chose.
                publishing = true;
                RegisterPublisherEvents();
                StartTcpServer();

                try
                {
                    logger.Debug("Discovery ({0}) will publish service on port ({1})", GetHashCode(), tcpServer.LocalPort);
                    publisher = service.Register(0, 0, Name, Type, Domain, null, (ushort)tcpServer.LocalPort, null, eventManager);
                }
                catch(Exception e)
                {
                    // Flag, handler and listener are rolled back so that Publish can be tried
                    // again.
                    logger.Warn("Discovery ({0}) FAILED to publish service ({1}) due to {2}", GetHashCode(), Name, e.Message);
                    publishing = false;
                    UnregisterPublisherEvents();
                    StopTcpServer();

                    fail = true;
                    error = e.Message;
                }
            }

            if (discoveryDelegate != null)
            {
                if (fail)
                {
                    discoveryDelegate.DiscoveryDidNotPublishService(this, Name, error);
                }
                else
                {
                    discoveryDelegate.DiscoveryWillPublishService(this, Name);
                }
            }
        }

        internal void StopPublish()
        {
            lock (syncLock)
            {
                if (!publishing)
                {
                    logger.Warn("Discovery ({0}) SKIPPED stop publishing service ({1}) as it's not publishing", GetHashCode(), Name);
                    return;
                }

                logger.Debug("Discovery ({0}) will stop publishing", GetHashCode());
                // Order: detach the handler, end the registration, then close the listener it
                // advertised.
                UnregisterPublisherEvents();
                publisher.Stop();
                StopTcpServer();
                publishing = false;
            }

            if (discoveryDelegate != null)
            {
                discoveryDelegate.DiscoveryDidStopService(this, Name);
            }
        }

        /// <summary>
        /// Same pattern as Research: the republishing flag skips calls made while one is in
        /// progress.
        /// </summary>
        internal void Republish()
        {
            lock (syncLock)
            {
                if (republishing)
                {
                    logger.Warn("Discovery ({0}) SKIPPED republishing service ({1}) as it's in the middle of republishing", GetHashCode(), Name);
                    return;
                }

                logger.Debug("Discovery ({0}) will republish service ({1})", GetHashCode(), Name);
                // Without an active publication it only publishes.
                if (publishing)
                {
                    republishing = true;
                    StopPublish();
                }

                Publish();
                republishing = false;
            }
        }

        internal void Resolve(string name, uint ifIndex, DiscoveryResolvedCompletion completion)
        {
            // An empty name fails at once through the completion, without touching the resolver.
            if (string.IsNullOrEmpty(name))
            {
                logger.Warn("Discovery ({0}) will not resolve service due to missing service name", GetHashCode());

                if (completion != null)
                {
                    completion.Invoke(false, name, null, 0);
                }

                return;
            }

            // Without a completion there is no way to report a result, so nothing is resolved.
            if (completion == null)
            {
                return;
            }

            // The completion is stored under the service name. The address answer and the failure
            // paths look it up by that name, call it and clear it.
            Dictionary<String, object> ctx = new Dictionary<string, object>();
            ctx.Add("name", name);
            ctx.Add("ifIndex", ifIndex);
            ctx.Add("completion", completion);
            resolveContext.AddContext(ctx, name);

            // Returns at once. The result comes later through the completion, from an event
            // handler or from the wait task.
            HandleResolve(ifIndex, name);
        }

        /**
         * Private methods
         * */
        private void StartTcpServer()
        {
            // A listener left from an earlier Publish is stopped before the field is replaced.
            if (tcpServer != null)
            {
                tcpServer.Stop();
            }

            tcpServer = new TcpServer(Port, this);
            tcpServer.Start();
        }

        private void StopTcpServer()
        {
            if (tcpServer != null)
            {
                tcpServer.Stop();
            }
        }

        private void HandleResolve(uint ifIndex, string serviceName)
        {
            // Each attempt runs as one task on resolveTask: issue the resolve, then block for up
            // to RESOLVE_TIMEOUT_MS for the answer.
            System.Threading.Tasks.Task.Factory.StartNew(() => 
            {
                // Invoke is synchronous, so the resolver has started, or has failed and set the
                // signal, before the wait below begins. The resolve call itself runs on the
                // application's dispatcher thread.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    Resolve(ifIndex, serviceName); // Resolve service in another thread
                });

                // Run the continuation after receiving result or error
                if (!resolveSignal.WaitOne(RESOLVE_TIMEOUT_MS))
                {
                    // Trigger operation timed out
                    if (!IsResolveRetryCounterExhausted(serviceName))
                    {
                        // Traced: on the first timeout no entry exists,
                        // IsResolveRetryCounterExhausted creates it at 0, and the retry raises it
                        // to 1. Later timeouts raise it to 2 and then 3, and the timeout after
                        // that sees 3 >= 3 and gives up.
                        logger.Warn("Discovery ({0}) FAILED to resolve service ({1}) due to timeout. Will retry...", GetHashCode(), serviceName);
                        System.Threading.Tasks.Task.Factory.StartNew(() =>
                        {
                            // Raised before the next attempt starts, so the next timeout check
                            // sees the new count.
                            IncrementResolveRetryCounter(serviceName);
                            HandleResolve(ifIndex, serviceName); // try again
                        }, resolveCancelSource.Token, System.Threading.Tasks.TaskCreationOptions.None, resolveTask);
                    }
                    else
                    {
                        // To give up, the counter is dropped so a later Resolve for this name
                        // starts fresh, then the stored completion fails and the delegate is told.
                        ClearResolveRetryCounter(serviceName);

                        InvokeResolveErrorCompletion(serviceName);

                        if (discoveryDelegate != null)
                        {
                            discoveryDelegate.DiscoveryOperationFailed(this, RESOLVE_RECOVERY_ERROR);
                        }
                    }
                }
                else
                {
                    // A name that answers gets its full retries again the next time.
                    ClearResolveRetryCounter(serviceName);
                }

                // Reset after each outcome so the next wait starts unsignalled. A Set that lands
                // after WaitOne returned but before this line is cleared by it too.
                resolveSignal.Reset();

            }, resolveCancelSource.Token, System.Threading.Tasks.TaskCreationOptions.None, resolveTask);
        }

        /// <summary>
        /// Stops any earlier resolver and makes a new one, because only one resolve is kept in
        /// flight at a time.
        /// </summary>
        private void Resolve(uint ifIndex, string serviceName)
        {
            try
            {
                logger.Debug("Discovery ({0}) will resolve service ({1})", GetHashCode(), serviceName);
                // Set before the resolver starts, so an answer that arrives quickly is already
                // matched to this name.
                resolvingName = serviceName;

                // Clear service if it's existing
                if (resolver != null)
                {
                    resolver.Stop();
                }

                // Create a new resolver for every resolution
                resolver = new DNSSDService();

                // The outcome arrives in OnServiceResolved through the shared event manager. If
                // those handlers are not attached, nothing arrives and the wait times out.
                resolver.Resolve(0, ifIndex, serviceName, Type, Domain, eventManager);
            }
            catch (Exception e)
            {
                // The caller's completion fails here and the delegate is told. The signal set
                // below then ends HandleResolve's wait as an answered attempt, so no retry follows
                // and the retry counter is cleared.
                logger.Warn("Discovery ({0}) FAILED to resolve service ({1}) due to {2}", GetHashCode(), serviceName, e.Message);
                InvokeResolveErrorCompletion(serviceName);

                if (discoveryDelegate != null)
                {
                    discoveryDelegate.DiscoveryDidNotResolveService(this, serviceName, e.Message);
                }

                // Trigger strategy for stop blocking
                resolveSignal.Set();
            }
        }

        private void InvokeResolveErrorCompletion(string serviceName)
        {
            // Calls the stored completion with a failure and clears the context. Nothing is called
            // when no context is stored for the name.
            object ctx = resolveContext.ContextWithIdentifier(serviceName);
            if(ctx != null)
            {
                Dictionary<string, object> dict = ctx as Dictionary<string, object>;
                if(dict != null)
                {
                    object completion = null;
                    if (dict.TryGetValue("completion", out completion))
                    {
                        DiscoveryResolvedCompletion cb = completion as DiscoveryResolvedCompletion;
                        if (cb != null)
                        {
                            cb.Invoke(false, serviceName, null, 0);
                        }
                    }
                }

                // Cleared even when the context held no usable completion.
                resolveContext.ClearContextWithIdentifier(serviceName);
            }
        }

        private string ServiceNameFromFullName(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return null;
            }

            // Example: "Desk\032One._PasteDrive._tcp.local." splits on '.' and gives
            // "Desk\032One". A name with no dot yields one component equal to the input and
            // therefore null.
            string[] components = fullName.Split('.');
            if(components.Length == 1 && components[0].Equals(fullName))
            {
                return null;
            }

            if(components.Length > 1)
            {
                return components[0];
            }

            return null;
        }

        private ResolvingService ResolvingServiceWithName(string name)
        {
            if(string.IsNullOrEmpty(name))
            {
                return null;
            }

            // Each access to resolvingServices takes the dictionary's own lock, separate from
            // syncLock.
            lock (resolvingServices)
            {
                ResolvingService service = null;
                resolvingServices.TryGetValue(name, out service);
                return service;
            }
        }

        private void AddResolvingService(ResolvingService service, string name)
        {
            if(service == null || string.IsNullOrEmpty(name))
            {
                return;
            }

            lock(resolvingServices)
            {
                resolvingServices.Set(name, service);
            }
        }

        private void RemoveResolvingService(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            lock (resolvingServices)
            {
                resolvingServices.Remove(name);
            }
        }

        private void IncrementResolveRetryCounter(string name)
        {
            if(string.IsNullOrEmpty(name))
            {
                return;
            }

            lock (resolveRetries)
            {
                int counter = 0;
                // Only an existing entry is raised. The entry is created by
                // IsResolveRetryCounterExhausted, which runs first.
                if (resolveRetries.TryGetValue(name, out counter))
                {
                    counter++;
                    resolveRetries.Set(name, counter);
                }
            }
        }

        private bool IsResolveRetryCounterExhausted(string name)
        {
            // An empty name counts as exhausted, so it is never retried.
            if(string.IsNullOrEmpty(name))
            {
                return true;
            }

            lock (resolveRetries)
            {
                int counter = 0;
                if (resolveRetries.TryGetValue(name, out counter))
                {
                    return counter >= MAX_NUMBER_OF_RESOLVE_RETRY;
                }

                // Side effect: the first check for a name creates its counter at 0.
                resolveRetries.Set(name, 0);
            }

            return false;
        }

        private void ClearResolveRetryCounter(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return;
            }

            lock (resolveRetries)
            {
                resolveRetries.Remove(name);
            }
        }

        /// <summary>
        /// Browsing takes the found, lost, resolved, query answered and operation failed events;
        /// each handler is attached once while browsing is active.
        /// </summary>
        private void RegisterBrowserEvents()
        {
            if (browserEventsRegistered)
            {
                return;
            }

            browserEventsRegistered = true;
            // ServiceResolved and QueryRecordAnswered are attached only here, so resolve and
            // address answers reach this class only while browsing.
            eventManager.ServiceFound += OnServiceFound;
            eventManager.ServiceLost += OnServiceLost;
            eventManager.ServiceResolved += OnServiceResolved;
            eventManager.QueryRecordAnswered += OnQueryAnswered;
            eventManager.OperationFailed += OnOperationFailed;
        }

        private void UnregisterBrowserEvents()
        {
            if (!browserEventsRegistered)
            {
                return;
            }

            browserEventsRegistered = false;
            eventManager.ServiceFound -= OnServiceFound;
            eventManager.ServiceLost -= OnServiceLost;
            eventManager.ServiceResolved -= OnServiceResolved;
            eventManager.QueryRecordAnswered -= OnQueryAnswered;
            eventManager.OperationFailed -= OnOperationFailed;
        }

        private void RegisterPublisherEvents()
        {
            if (publisherEventsRegistered)
            {
                return;
            }

            publisherEventsRegistered = true;
            // Only the registration handler is attached; publishing alone does not attach the
            // found, lost, resolve or failure handlers.
            eventManager.ServiceRegistered += OnServiceRegistered;
        }

        private void UnregisterPublisherEvents()
        {
            if (!publisherEventsRegistered)
            {
                return;
            }

            publisherEventsRegistered = false;
            eventManager.ServiceRegistered -= OnServiceRegistered;
        }

        /**
         * DNSSD events
         * */
        protected virtual void OnServiceFound(DNSSDService browser, DNSSDFlags flags,
            uint ifIndex, String serviceName, String regtype, String domain)
        {
            logger.Debug("Discovery ({0}) did find service {1}", GetHashCode(), serviceName);
            // A found service with this instance's own Name is skipped, so the peer does not
            // report itself.
            if(Name.Equals(serviceName))
            {
                return;
            }

            // The NetService gets no address here. It keeps this Discovery and the interface index
            // so that its Resolve can fill in the address and port later.
            NetService service = new NetService(this);
            service.Name = serviceName;
            service.Type = Type;
            service.Domain = Domain;
            service.IfIndex = ifIndex;

            if (discoveryDelegate != null)
            {
                // Reported through DiscoveryDidResolveService although only name, type, domain and
                // interface are known at this point.
                discoveryDelegate.DiscoveryDidResolveService(this, service.Name, service);
            }
        }

        protected virtual void OnServiceLost(DNSSDService browser, DNSSDFlags flags,
            uint ifIndex, String serviceName, String regtype, String domain)
        {
            logger.Debug("Discovery ({0}) did remove service {1}", GetHashCode(), serviceName);
            if (discoveryDelegate != null)
            {
                discoveryDelegate.DiscoveryDidRemoveService(this, serviceName);
            }
        }

        protected virtual void OnServiceRegistered(DNSSDService service,
            DNSSDFlags flags, String name, String regtype, String domain)
        {
            logger.Debug("Discovery ({0}) did publish service {1}", GetHashCode(), name);
            if (discoveryDelegate != null)
            {
                discoveryDelegate.DiscoveryDidPublishService(this, name);
            }
        }
        
        protected virtual void OnServiceResolved(DNSSDService service,
            DNSSDFlags flags, uint ifIndex, String fullname, String hostname,
            ushort port, TXTRecord record)
        {
            logger.Debug("Discovery ({0}) did resolve service {1} hostname {2} port {3}", 
                GetHashCode(), fullname, hostname, port);
            // The resolve event gives the escaped full name, while stored contexts are keyed by
            // the plain service name.
            string serviceName = ServiceNameFromFullName(fullname);
            if(string.IsNullOrEmpty(serviceName))
            {
                String error = String.Format("Discovery ({0}) FAILED to resolve service with fullname ({1}) as service name cannot be extracted from fullname", GetHashCode(), fullname);
                logger.Warn(error);

                if(discoveryDelegate != null)
                {
                    discoveryDelegate.DiscoveryDidNotResolveService(this, fullname, error);
                }

                return;
            }

            // Keyed by host name because the A-record answer carries only the host name as its
            // full name.
            ResolvingService rService = ResolvingServiceWithName(hostname);
            if(rService == null)
            {
                rService = new ResolvingService();
                AddResolvingService(rService, hostname);
            }

            // The DNS-SD escape \032 is turned back into a space, so the name can match names as
            // given to Resolve.
            rService.Name = serviceName.Replace("\\032", " ");
            rService.Port = port;

            logger.Debug("Discovery ({0}) will get address info for service ({1})", GetHashCode(), serviceName);
            try
            {
                // Asks for the IPv4 (A) record of the host on the same interface, and the answer
                // arrives in OnQueryAnswered. If this throws, only a warning is logged and the
                // waiting resolve ends by timeout.
                service.QueryRecord(0, ifIndex, hostname, DNSSDRRType.kDNSSDType_A, DNSSDRRClass.kDNSSDClass_IN, eventManager);
            }
            catch(Exception e)
            {
                logger.Warn("Discovery ({0}) FAILED to get address info foer service ({1}) due to {2}", GetHashCode(), serviceName, e.StackTrace);
            }
        }

        protected virtual void OnQueryAnswered(DNSSDService service, DNSSDFlags flags,
            uint ifIndex, String fullname, DNSSDRRType rrtype,
            DNSSDRRClass rrclass, Object rdata, uint ttl)
        {
            logger.Debug("Discovery ({0}) did find address for service {1}", GetHashCode(), fullname);

            // For an A-record answer the full name is the host name, which is the key used in
            // OnServiceResolved.
            String hostname = fullname;
            ResolvingService rService = ResolvingServiceWithName(hostname);
            if (rService == null)
            {
                String error = String.Format("Discovery ({0}) FAILED to get resolving service with hostname ({1})", GetHashCode(), hostname);
                logger.Warn(error);

                if (discoveryDelegate != null)
                {
                    discoveryDelegate.DiscoveryDidNotResolveService(this, hostname, error);
                }

                return;
            }

            // The signal is set before parsing, so a parse failure still ends the wait without
            // counting as a timeout. A late answer for a name that timed out leaves the wait of
            // the name being resolved now.
            if (rService.Name == resolvingName)
            {
                resolveSignal.Set();
            }

            try
            {
                // rdata holds the four address bytes in network order. On a little-endian machine
                // ToUInt32 yields the value IPAddress expects, so bytes a, b, c, d give a.b.c.d.
                IPAddress ipAddress = new IPAddress(BitConverter.ToUInt32((byte[])rdata, 0));

                object ctx = resolveContext.ContextWithIdentifier(rService.Name);
                if(ctx != null)
                {
                    Dictionary<string, object> dict = ctx as Dictionary<string, object>;
                    if(dict != null)
                    {
                        object completion = null;
                        if (dict.TryGetValue("completion", out completion))
                        {
                            DiscoveryResolvedCompletion cb = completion as DiscoveryResolvedCompletion;
                            if (cb != null)
                            {
                                cb.Invoke(true, rService.Name, ipAddress, rService.Port);
                            }
                        }
                    }

                    resolveContext.ClearContextWithIdentifier(rService.Name);
                }

                // The host entry is removed only on success. After a parse failure it stays, and
                // the next resolve of that host overwrites its fields.
                RemoveResolvingService(hostname);
            }
            catch(Exception e)
            {
                String error = String.Format("Discovery ({0}) FAILED to parse ip address for service ({1}) due to {2}", GetHashCode(), hostname, e.Message);
                logger.Warn(error);

                // The stored context is keyed by service name.
                InvokeResolveErrorCompletion(rService.Name);

                if (discoveryDelegate != null)
                {
                    discoveryDelegate.DiscoveryDidNotResolveService(this, hostname, error);
                }
            }
        }

        protected virtual void OnOperationFailed(DNSSDService service, DNSSDError error)
        {
            // This handler is attached only with the browser events, so failures reach the
            // delegate here only while browsing.
            String errorMsg = string.Format("Discovery ({0}) operation failed: {1}", GetHashCode(), error);
            logger.Warn(errorMsg);
            if (discoveryDelegate != null)
            {
                discoveryDelegate.DiscoveryOperationFailed(this, errorMsg);
            }
        }

        /**
         * TCPServerDelegate
         * */
        public void TcpServerFailedToStart(TcpServer server, string error)
        {
            // A listener that fails to start reaches the delegate as a failed publish of Name.
            String err = string.Format("Discovery ({0}) FAILED to start TCP server ({1}) due to {2}", GetHashCode(), tcpServer.GetHashCode(), error);
            logger.Debug(err);
            if (discoveryDelegate != null)
            {
                discoveryDelegate.DiscoveryDidNotPublishService(this, Name, err);
            }
        }

        public void TcpServerFailedToStop(TcpServer server, string error)
        {
            String err = string.Format("Discovery ({0}) FAILED to stop TCP server ({1}) due to {2}", GetHashCode(), tcpServer.GetHashCode(), error);
            logger.Debug(err);
            if (discoveryDelegate != null)
            {
                discoveryDelegate.DiscoveryOperationFailed(this, err);
            }
        }

        public void TcpServerFailedToAcceptConnection(TcpServer server, string error)
        {
            // Accept errors are only logged; by this point the accept loop in TcpServer has ended.
            logger.Debug("Discovery ({0}) FAILED to accept connection from TCP server ({1}) due to {2}",
                GetHashCode(), tcpServer.GetHashCode(), error);
        }

        public void TcpServerDidStart(TcpServer server)
        {
            logger.Debug("Discovery ({0}) did start TCP server ({1})",
                GetHashCode(), tcpServer.GetHashCode());
        }

        public void TcpServerDidStop(TcpServer server)
        {
            logger.Debug("Discovery ({0}) did stop TCP server ({1})",
                GetHashCode(), tcpServer.GetHashCode());
        }

        public void TcpServerDidAcceptConnection(TcpServer server, TcpClient client)
        {
            logger.Debug("Discovery ({0}) did accept connection from TCP server ({1})",
                GetHashCode(), tcpServer.GetHashCode());

            // Runs on the listener's accept task. The accepted client becomes a NetService with
            // the remote end's address and port, carrying this instance's own Name, Type and
            // Domain.
            NetService service = new NetService(client);
            service.Name = Name;
            service.Type = Type;
            service.Domain = Domain;
            if (discoveryDelegate != null)
            {
                discoveryDelegate.DiscoveryDidAcceptService(this, service.Name, service);
            }
        }
    }
}
