/*
 * Keeps a flat list of the channels of every connected server in step with server events. The
 * constructor loads the servers already connected, then subscribes to connect and disconnect
 * notifications. On connect, a server's channels are appended and its ChannelsChanged event is
 * watched; on a change, that server's entries are replaced wholesale; on disconnect, the handler
 * is detached and the server's channels are removed. Readers get array snapshots taken under a
 * lock. Wherever both locks are held, the handler-set lock is taken before the channel-list lock.
 */
using Common;
using Common.Annotations;
using Core;
using Core.Logging;
using Core.Services;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace ServerLogic
{
    /// <summary>
    /// Узнает и предоставляет работающие каналы
    /// </summary>
    internal class ChannelsProvider : IChannelsProvider
    {
        /// <summary>
        /// Провайдер серверов
        /// </summary>
        public IServersProvider ServersProvider { get; }

        // Очень ненадежные коллекции каналов. В любой момент может появиться каких-либо канал или обязательно при закрытии сервера.
        private readonly object _channelsLocker = new object();
        /// <summary>
        /// Guarded by _channelsLocker. Entries are removed by matching ServerOwner, so there is no
        /// per-server index to maintain.
        /// </summary>
        private readonly IList<IChannel> _channels = new List<IChannel>();

        /// <summary>
        /// Guards the set of servers whose ChannelsChanged event has this provider's handler
        /// attached.
        /// </summary>
        private readonly object _channelsCollectionsHandlersLocker = new object();
        // Сервера на которые наложены обработчики события
        private readonly HashSet<IServer> _channelsCollectionsHandlers = new HashSet<IServer>();

        public ChannelsProvider([NotNull] IServersProvider serversProvider)
        {
            ServersProvider = serversProvider ?? throw new ArgumentNullException(nameof(serversProvider));

            // Servers that are already connected are loaded before the connect and disconnect
            // events are subscribed.
            OnServersConnected(ServersProvider.GetConnectedServers());

            ServersProvider.ServerConnected += ServersProviderOnServerConnected;
            ServersProvider.ServerDisconnected += ServersProviderOnServerDisconnected;
        }

        public IReadOnlyList<IChannel> GetAllChannels()
        {
            lock (_channelsLocker)
            {
                // ToArray copies the list under the lock, so the returned list does not change
                // when servers connect or disconnect afterwards.
                return _channels.ToArray();
            }
        }

        public IReadOnlyList<IChannel> GetVisibleChannels()
        {
            lock (_channelsLocker)
            {
                return _channels.Where(channel => !channel.IsHidden).ToArray();
            }
        }

        public IChannel FindChannelByMarker(string channelMarker)
        {
            try
            {
                lock (_channelsLocker)
                {
                    // Returns the first channel whose marker matches under the case-insensitive
                    // invariant comparison, or null if none matches. An exception during the
                    // search is logged as critical and also yields null.
                    return _channels.FirstOrDefault(channel => IsMarkersEquals(channelMarker, channel.Marker));
                }
            }
            catch (Exception e)
            {
                Logger.Log(e, $"Invalid channel marker {channelMarker}", LogLevel.Critical);
                return null;
            }
        }

        public IChannel FindChannelByMarkerHash(string markerHash)
        {
            try
            {
                lock (_channelsLocker)
                {
                    // Same search as FindChannelByMarker, but matched against each channel's
                    // MarkerHash.
                    return _channels.FirstOrDefault(channel => IsMarkersEquals(markerHash, channel.MarkerHash));
                }
            }
            catch (Exception e)
            {
                Logger.Log(e, $"Invalid channel marker {markerHash}", LogLevel.Critical);
                return null;
            }
        }

        private static bool IsMarkersEquals(string marker1, string marker2)
        {
            // Uses an invariant, case-insensitive comparison, so "ABC" and "abc" are equal. Two
            // null markers also compare as equal.
            return string.Compare(marker1, marker2, CultureInfo.InvariantCulture, CompareOptions.IgnoreCase) == 0;
        }

        private void ServersProviderOnServerDisconnected(object sender, IServer server)
        {
            // Wraps the single server in a list so the batch logic also used at construction
            // handles it.
            OnServersDisconnected(new List<IServer> { server });
        }

        private void ServersProviderOnServerConnected(object sender, IServer server)
        {
            OnServersConnected(new List<IServer> { server });
        }

        private void OnServersDisconnected(IEnumerable<IServer> disconnectedServers)
        {
            lock (_channelsCollectionsHandlersLocker)
                foreach (var disconnectedServer in disconnectedServers)
                {
                    // The handler is detached only for servers that were in the subscribed set.
                    // Their channels are removed below in either case.
                    if (_channelsCollectionsHandlers.Contains(disconnectedServer) &&
                        _channelsCollectionsHandlers.Remove(disconnectedServer))
                    {
                        disconnectedServer.ChannelsChanged -= Server_ChannelsChanged;
                    }

                    lock (_channelsLocker)
                    {
                        // ToList takes a copy first, because removing from the list while
                        // enumerating the Where query over it would throw.
                        foreach (var channel in _channels.Where(channel => channel.ServerOwner == disconnectedServer).
                            ToList())
                        {
                            _channels.Remove(channel);
                        }
                    }
                }
        }

        private void Server_ChannelsChanged(object sender, EventArgs e)
        {
            // The cast requires the event sender to be an IServer.
            var server = (IServer)sender;
            // The server's whole channel set replaces its previous entries.
            lock (_channelsLocker)
            {
                foreach (var channel in _channels.Where(channel => channel.ServerOwner == server).ToList())
                    _channels.Remove(channel);
                // AddChannels takes _channelsLocker again; Monitor locks are reentrant, so this
                // does not block the thread that already holds it.
                AddChannels(server.Channels);
            }
        }

        private void OnServersConnected(IEnumerable<IServer> connectedServers)
        {
            lock (_channelsCollectionsHandlersLocker)
                foreach (var connectedServer in connectedServers)
                {
                    _channelsCollectionsHandlers.Add(connectedServer);
                    AddChannels(connectedServer.Channels);
                    // The handler is attached after the server's current channels have been added,
                    // while the handler-set lock is still held.
                    connectedServer.ChannelsChanged += Server_ChannelsChanged;
                }
        }

        private void AddChannels(IEnumerable<IChannel> channels)
        {
            lock (_channelsLocker)
            {
                foreach (var channel in channels)
                {
                    _channels.Add(channel);
                }
            }
        }

        public void Dispose()
        {
            ServersProvider.ServerConnected -= ServersProviderOnServerConnected;
            ServersProvider.ServerDisconnected -= ServersProviderOnServerDisconnected;

            lock (_channelsCollectionsHandlersLocker)
            {
                foreach (var server in _channelsCollectionsHandlers)
                {
                    // Each server that had a handler attached is disposed here, then the set is
                    // cleared.
                    server.Dispose();
                }

                _channelsCollectionsHandlers.Clear();
            }
            lock (_channelsLocker)
            {
                _channels.Clear();
            }
        }
    }
}
