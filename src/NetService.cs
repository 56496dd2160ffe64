/*
 * Represents one peer endpoint and opens a TCP connection to it on demand. It is built from a
 * Discovery for a browsed peer, which has no address until Resolve fills one in; from a known
 * address and port; or from an accepted TcpClient, taking the address and port from its remote
 * end. Resolve asks the Discovery to resolve Name on IfIndex and copies the result into IpAddress
 * and Port. Stream then connects to the stored address and port.
 */
using System;

using System.IO;
using System.Net;
using System.Net.Sockets;

using NLog;
using static NLog.LogManager;

namespace Tinker.PeerNetwork
{
    /**
     * NetService hide the underlyting protocol (such as Bonjour), so all
     * we need to do is pass a delegate to start the service and subscribe
     * to event about the service.
     * */
    class NetService
    {
        private static Logger logger = GetLogger("NetService");

        public string Name { get; set; }
        public string Type { get; set; }
        public string Domain { get; set; }

        public uint IfIndex { get; set; }

        public IPAddress IpAddress
        {
            get
            {
                return ipAddress;
            }
            set
            {
                ipAddress = value;
            }
        }

        public ushort Port
        {
            get
            {
                return port;
            }
            set
            {
                port = value;
            }
        }

        private const int NBR_OF_RETRY = 3;

        private IPAddress ipAddress = null;
        private ushort port;
        private TcpClient tcpClient = null;
        private NetworkStream stream = null;
        private int retryCount = 0;
        private Discovery discovery;
        private bool resolving;

        public delegate void NetServiceResolvedCompletion(bool success, NetService netService);

        public NetworkStream Stream
        {
            get
            {
                do
                {
                    // After a failure the client is closed and dropped, so each new pass creates a
                    // fresh one.
                    if (tcpClient == null)
                    {
                        tcpClient = new TcpClient();
                    }

                    try
                    {
                        // An already connected client, such as an accepted one, is reused without
                        // connecting.
                        if (!tcpClient.Connected)
                        {
                            logger.Debug("NetService ({0}) will connect to {1}:{2}",
                                GetHashCode(), ipAddress.ToString(), port);
                            tcpClient.Connect(ipAddress, port);
                        }

                        stream = tcpClient.GetStream();
                    }
                    catch (Exception e)
                    {
                        logger.Warn("NetService ({0}) FAILED to get network stream for {1}:{2} due to {3}",
                            GetHashCode(), ipAddress.ToString(), port, e.Message);

                        tcpClient.Close();
                        tcpClient = null;
                        stream = null;

                        // Example: three failed connects raise retryCount to 3 and end the loop
                        // with a null stream. A success leaves tcpClient set and ends the loop at
                        // once.
                        retryCount++;
                    }

                }
                while (tcpClient == null && retryCount < NBR_OF_RETRY);

                // Reset on every call, so each read of Stream gets its own three tries.
                retryCount = 0;

                return stream;
            }
        }

        internal NetService(Discovery discovery)
        {
            this.discovery = discovery;
            this.resolving = false;
        }

        internal NetService(IPAddress ipAddress, ushort port)
        {
            this.ipAddress = ipAddress;
            this.port = port;

            this.tcpClient = new TcpClient();
        }

        internal NetService(TcpClient tcpClient)
        {
            this.tcpClient = tcpClient;

            IPEndPoint endPoint = (IPEndPoint)(tcpClient.Client.RemoteEndPoint);
            this.ipAddress = endPoint.Address;
            this.port = (ushort)endPoint.Port;
        }

        internal void Resolve(NetServiceResolvedCompletion completion)
        {
            if (completion == null)
            {
                return;
            }

            // A second Resolve before the first completes is dropped, and its completion is never
            // called.
            if (resolving)
            {
                logger.Warn("NetService ({0}:{1}) SKIPPED resolving as it's in the middle of resolving", GetHashCode(), Name);
                return;
            }

            resolving = true;
            // The callback overwrites IpAddress and Port even on failure, where Discovery passes
            // null and 0.
            discovery.Resolve(Name, IfIndex, (success, name, ipAddress, port) =>
            {
                resolving = false;
                IpAddress = ipAddress;
                Port = port;
                completion?.Invoke(success, this);
            });
        }
    }
}
