/*
 * Declares callbacks that take a Discovery as their first argument and report searching,
 * publishing, finding, resolving, accepting and removing named services. The failure variants
 * carry the error as a string.
 */
namespace Tinker.PeerNetwork
{
    interface IDiscoveryDelegate
    {
        void DiscoveryWillSearch(Discovery discovery);
        void DiscoveryWillPublishService(Discovery discovery, string name);
        void DiscoveryDidStop(Discovery discovery);
        void DiscoveryOperationFailed(Discovery discovery, string error);
        void DiscoveryDidStopSearch(Discovery discovery);
        void DiscoveryDidNotSearch(Discovery discovery, string error);
        void DiscoveryDidFindService(Discovery discovery, string name);
        void DiscoveryDidRemoveService(Discovery discovery, string name);
        /// <summary>
        /// The resolve and accept callbacks also hand over a NetService, while the others identify
        /// the service only by name.
        /// </summary>
        void DiscoveryDidResolveService(Discovery discovery, string name, NetService netService);
        void DiscoveryDidNotResolveService(Discovery discovery, string name, string error);
        void DiscoveryDidPublishService(Discovery discovery, string name);
        void DiscoveryDidStopService(Discovery discovery, string name);
        void DiscoveryDidNotPublishService(Discovery discovery, string name, string error);
        void DiscoveryDidAcceptService(Discovery discovery, string name, NetService netService);
    }
}
