/*
 * Adapts a NetVideo server connection to the IServer contract. ConnectAsync moves State through
 * Connecting to Connected and sorts failures into ConnectResult reports and State error flags. On
 * success it rebuilds the channel list and raises ConnectionRestored. A Disconnected event from
 * the NetVideo server, or a call to Close, tears the channels down, and both unhook the
 * Disconnected handler that ConnectAsync attaches. State is used as a set of flags, so error bits
 * are OR'd onto Disconnected after Close.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Common.Annotations;
using Core;
using NetVideo;
using NetVideo.Messaging;

namespace NetVideoServer
{
    internal class DominationServer : IServer
    {
        public DominationServer(
            [NotNull] NetVideo.NetVideoServer netVideoServer)
        {
            NetVideoServer = netVideoServer ?? throw new ArgumentNullException(nameof(netVideoServer));

            State = ServerState.Disconnected;
        }

        public event EventHandler Closed;
        public event EventHandler ConnectionLost;
        public event EventHandler ConnectionRestored;
        public event EventHandler ChannelsChanged;

        public IReadOnlyList<IChannel> Channels
        {
            get { return _channels; }
        }

        public ServerState State
        {
            get;
            private set;
        }

        public string Host
        {
            get { return NetVideoServer.Host; }
        }

        public uint? Port
        {
            get { return (uint)NetVideoServer.Port; }
        }

        public string Name
        {
            get { return NetVideoServer.Settings.Caption; }
        }

        public string Id
        {
            get { return NetVideoServer.Settings.Inn; }
        }

        public NetVideo.NetVideoServer NetVideoServer { get; }

        public override string ToString()
        {
            return $"{NetVideoServer.Host}:{NetVideoServer.Port}";
        }

        public async Task<ConnectResult> ConnectAsync(CancellationToken cancellationToken)
        {
            var reportFactory = new ConnectionReportFactory();

            State = ServerState.Connecting;
            // The handler is attached before connecting so that a drop right after connection is
            // caught; every failure path goes through Close, which detaches it again.
            NetVideoServer.Disconnected += NetVideoServerOnDisconnected;
            try
            {
                await NetVideoServer.ConnectAsync(cancellationToken).ConfigureAwait(false);
                // A connection that the server does not authorise is routed to the
                // invalid-credentials branch below.
                if (!NetVideoServer.CanConnect)
                {
                    throw new UnauthorizedAccessException();
                }

                State = ServerState.Connected;
                // c 1.9 новый протокол работы с архивом, старые сервера не должны учитываться при авторизации
                if (NetVideoServer.DisplayVersion < new Version(1, 9, 0, 0))
                {
                    // Close resets State to Disconnected first, so a server reporting version 1.8
                    // ends as Disconnected plus ErrorInvalidVersion.
                    Close();
                    State |= ServerState.ErrorInvalidVersion;
                    return reportFactory.CreateInvalidVersion();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation and a secondary network adapter close the connection without adding
                // an error flag.
                Close();
                return reportFactory.CreateNotResponding();
            }
            catch (UnauthorizedAccessException)
            {
                Close();
                State |= ServerState.ErrorInvalidCredentials;
                return reportFactory.CreateInvalidCredential();
            }
            catch (ConnectedToSecondaryNetworkAdapterException)
            {
                Close();
                return reportFactory.ConnectedToSecondaryNetworkAdapter();
            }
            catch (SocketException)
            {
                Close();
                State |= ServerState.ErrorUnavailable;
                return reportFactory.CreateUnavailable();
            }
            catch (Exception e)
            {
                Close();

                State |= ServerState.ErrorUnknown;
                return reportFactory.CreateUnknownError(e);
            }

            // Reached only after connecting to version 1.9 or later: the channels are rebuilt from
            // the server before listeners hear ConnectionRestored.
            OnServerReconnected();
            ConnectionRestored?.Invoke(this, EventArgs.Empty);

            return reportFactory.CreateSuccess();
        }

        public void Close()
        {
            // Detaching first means no Disconnected event raised during NetVideoServer.Close
            // reaches the handler. Closed is raised before the channels are disposed.
            NetVideoServer.Disconnected -= NetVideoServerOnDisconnected;

            State = ServerState.Disconnected;
            NetVideoServer.Close();

            Closed?.Invoke(this, EventArgs.Empty);

            DestroyChannels();
        }

        public void Dispose()
        {
            // Close runs only if the Disconnected bit is not set, so disposing an already closed
            // or failed server does nothing more.
            if ((State & ServerState.Disconnected) != ServerState.Disconnected)
            {
                Close();
            }
        }

        private void OnServerReconnected()
        {
            // The list is refilled with a fresh wrapper for every channel the server now reports,
            // followed by a single ChannelsChanged.
            _channels.Clear();
            foreach (NetVideoChannel channel in NetVideoServer.Channels)
            {
                IChannel ch = CreateChannel(channel);
                _channels.Add(ch);
            }

            ChannelsChanged?.Invoke(this, EventArgs.Empty);
        }

        private IChannel CreateChannel(NetVideoChannel rawChannel)
        {
            var ch = new DominationChannel(this, rawChannel);
            return ch;
        }

        private void NetVideoServerOnDisconnected(object sender, DisconnectedEventArgs e)
        {
            // Disconnects are ignored here unless the server is currently connected, for example
            // during Connecting or after Close.
            if ((State & ServerState.Connected) != ServerState.Connected)
            {
                return;
            }

            State = ServerState.Disconnected;
            NetVideoServer.Disconnected -= NetVideoServerOnDisconnected;
            try
            {
                // A throwing listener must not stop the channel teardown that follows.
                ConnectionLost?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception) //клиенты не должны ронять исключения
            {
            }

            DestroyChannels();
        }

        private void DestroyChannels()
        {
            // An empty list returns early, so a repeated teardown raises no extra ChannelsChanged.
            if (Channels.Count == 0)
            {
                return;
            }

            foreach (IChannel ch in Channels)
            {
                ch.Dispose();
            }

            _channels.Clear();
            ChannelsChanged?.Invoke(this, EventArgs.Empty);
        }

        private readonly List<IChannel> _channels = new List<IChannel>();
    }
}
