/*
 * Forwards server connection requests to a ServersController, always passing along the same list
 * of server factories captured at construction, so callers can start, add or remove servers
 * without handling the factories themselves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Annotations;
using Core;
using Core.Config;

namespace ServerLogic
{
    public class AllServersConnector
    {
        private IReadOnlyList<IServerFactory> ServerConnectors { get; }
        private ServersController ServersController { get; }

        public AllServersConnector([NotNull] IEnumerable<IServerFactory> serverConnectors,
                                                    [NotNull] ServersController serversController)
        {
            if (serverConnectors == null) throw new ArgumentNullException(nameof(serverConnectors));

            // The factories are copied into a list once here, so a lazy enumerable is evaluated a
            // single time and every later call passes the same set.
            ServerConnectors = serverConnectors.ToList();
            ServersController = serversController ?? throw new ArgumentNullException(nameof(serversController));
        }
        
        public Task ConnectServersAsync(IReadOnlyList<ServerInfo> servers, CancellationToken cancellationToken)
        {
            return ServersController.StartAsync(servers, ServerConnectors, cancellationToken);
        }

        public async Task Add(ServerInfo serverInfo)
        {
            await ServersController.Add(serverInfo, ServerConnectors).ConfigureAwait(false);
        }

        /// <summary>
        /// Removal runs synchronously and needs no factories; a null port is handed on unchanged.
        /// </summary>
        public void Delete(string host, uint? port)
        {
            ServersController.RemoveServer(host, port);
        }
    }
}
