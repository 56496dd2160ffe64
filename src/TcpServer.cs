/*
 * Accepts TCP connections on all local interfaces and hands each accepted client to a delegate.
 * Start opens the listener and runs the accept loop on a long-running task. Stop sets
 * stopRequested and stops the listener, which makes the pending accept throw, so the loop exits.
 * The loop then resets both flags under syncLock and reports DidStop, after which Start may be
 * called again.
 */
using System;

using System.Net;
using System.Net.Sockets;

using System.Threading.Tasks;

using NLog;
using static NLog.LogManager;

namespace Tinker.PeerNetwork
{
    class TcpServer
    {
        private static Logger logger = GetLogger("TcpServer");

        /// <summary>
        /// Reads the bound endpoint, so with port 0 it gives the port the system chose once Start
        /// has bound the listener.
        /// </summary>
        public int LocalPort
        {
            get
            {
                return ((IPEndPoint)tcpListener.LocalEndpoint).Port;
            }
        }

        private readonly Object syncLock = new Object();

        private TcpListener tcpListener = null;
        private ITcpServerDelegate tcpServerDelegate = null;
        private bool started = false;
        private bool stopRequested = false;

        internal TcpServer(int port, ITcpServerDelegate tcpServerDelegate)
        {
            tcpListener = new TcpListener(new IPEndPoint(IPAddress.Any, port));
            this.tcpServerDelegate = tcpServerDelegate;
            this.started = this.stopRequested = false;
        }

        internal void Start()
        {
            lock (syncLock)
            {
                if (started)
                {
                    return;
                }

                // A stop still in progress blocks a restart until the accept loop has reset the
                // flags.
                if (stopRequested)
                {
                    return;
                }

                // Claimed under the lock before the listener starts, so concurrent Start calls
                // start it only once.
                started = true;
                stopRequested = false;
            }

            logger.Debug("Starting TCP server ({0})", GetHashCode());
            try
            {
                tcpListener.Start();
            }
            catch(SocketException e)
            {
                logger.Warn("TcpServer ({0}) FAILED to start due to {1}", GetHashCode(), e.Message);
                if(tcpServerDelegate != null)
                {
                    tcpServerDelegate.TcpServerFailedToStart(this, e.Message);
                }

                // A failed start leaves the server stopped, so Start can be tried again.
                started = false;
                return;
            }

            logger.Debug("TcpServer ({0}) is started on port {1}", 
                GetHashCode(), ((IPEndPoint)tcpListener.LocalEndpoint).Port.ToString());
            if (tcpServerDelegate != null)
            {
                tcpServerDelegate.TcpServerDidStart(this);
            }

            Task.Factory.StartNew(() =>
            {
                TcpClient client = null;

                // stopRequested is checked before each accept. AcceptTcpClient blocks until a
                // client arrives or the listener is stopped.
                while (!this.stopRequested)
                {
                    try
                    {
                        logger.Debug("TcpServer ({0}) will accept connection...", GetHashCode());
                        client = tcpListener.AcceptTcpClient();

                        if (stopRequested)
                        {
                            // If we already requested to stop the listener we will break out of loop
                            client.Close();
                            break;
                        }

                        logger.Debug("TcpServer ({0}) did accept connection from {1}:{2}", 
                            GetHashCode(), 
                            ((IPEndPoint)client.Client.RemoteEndPoint).Address, 
                            ((IPEndPoint)client.Client.RemoteEndPoint).Port.ToString());
                        if (tcpServerDelegate != null)
                        {
                            // The delegate runs on this task and takes over the client; the next
                            // accept waits until it returns.
                            tcpServerDelegate.TcpServerDidAcceptConnection(this, client);
                        }
                    }
                    catch (Exception e)
                    {
                        if (!stopRequested)
                        {
                            // Only handle errors if we did not requested the listen to stop
                            logger.Warn("TcpServer ({0}) FAILED to listen for incoming connection due to {1}", GetHashCode(), e.ToString()) ;

                            if (tcpServerDelegate != null)
                            {
                                tcpServerDelegate.TcpServerFailedToAcceptConnection(this, e.Message);
                            }
                        }

                        // Any exception ends the loop, whether it comes from a stop or from an
                        // accept error.
                        break;
                    }
                }

                // Both flags are reset together so a later Start is accepted.
                lock (syncLock)
                {
                    started = false;
                    stopRequested = false;
                }
                if (tcpServerDelegate != null)
                {
                    tcpServerDelegate.TcpServerDidStop(this);
                }

                logger.Debug("TcpServer ({0}) is stopped", GetHashCode());
            }, TaskCreationOptions.LongRunning);
        }

        internal void Stop()
        {
            lock (syncLock)
            {
                // Stopping a server that is not running or is already stopping does nothing.
                if (!started)
                {
                    return;
                }

                if (stopRequested)
                {
                    return;
                }

                // The flag must be set before tcpListener.Stop, so the accept loop sees a stop
                // request and treats the exception from its pending call as a normal stop, not an
                // error. It is set under the lock, so a loop that has already reset it stays reset.
                stopRequested = true;
            }

            logger.Debug("Stopping TCP server ({0})", GetHashCode());

            try
            {
                // Stop does not wait for the accept task, so DidStop may arrive after Stop has
                // returned.
                tcpListener.Stop(); // This will raise exception on pending accept call
            }
            catch(SocketException e)
            {
                logger.Warn("TcpServer ({0}) FAILED to stop due to {1}", GetHashCode(), e.Message);
                if (tcpServerDelegate != null)
                {
                    tcpServerDelegate.TcpServerFailedToStop(this, e.Message);
                }
            }
        }
    }
}
