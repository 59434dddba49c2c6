/*
 * One discovery mechanism: it runs for a given time and raises an event for each server it finds.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Services
{
    public interface IServerDiscovery
    {
        event EventHandler<DiscoveredServerInfo> ServerDiscovered;
        Task DiscoverAsync(TimeSpan discoveryTime, CancellationToken cancellationToken);
    }
}
