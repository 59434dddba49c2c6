/*
 * Groups the discovery mechanisms. FindServersAsync runs a search and reports each server found
 * through the given handler; DiscoveryTimeout is a settable time span.
 */
using Common.Annotations;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Services
{
    public interface IServerDiscoveryProvider
    {
        [NotNull]
        [ItemNotNull]
        IReadOnlyList<IServerDiscovery> Discoveries { get; }

        TimeSpan DiscoveryTimeout { get; set; }

        Task FindServersAsync(
            EventHandler<DiscoveredServerInfo> onServerDiscovered,
            CancellationToken cancellationTokenSource);
    }
}
