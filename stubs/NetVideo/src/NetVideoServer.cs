// Stands in for the recording server's client library (NetVideo): the connection to one server
// over the small protocol in Wire.cs. It signs in, keeps the server's caption, INN, version and
// channels, and raises Disconnected when the connection drops.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NetVideo.Messaging;

namespace NetVideo
{
    public class ServerSettings
    {
        public string Caption { get; internal set; }
        public string Inn { get; internal set; }
    }

    public class NetVideoServer
    {
        private readonly object _sync = new object();
        private string _login = "";
        private string _password = "";
        private WireConnection _connection;
        private CancellationTokenSource _lifetime;
        private IReadOnlyList<NetVideoChannel> _channels = Array.Empty<NetVideoChannel>();

        public NetVideoServer(string host, int port)
        {
            Host = host;
            Port = port;
            Archive = new NetVideoArchive(this);
        }

        public event EventHandler<DisconnectedEventArgs> Disconnected;

        public string Host { get; }
        public int Port { get; }
        public bool CanConnect { get; private set; }
        public Version DisplayVersion { get; private set; } = new Version(0, 0, 0, 0);
        public ServerSettings Settings { get; } = new ServerSettings();
        public IReadOnlyList<NetVideoChannel> Channels => _channels;
        public NetVideoArchive Archive { get; }

        public void SetCredentials(string login, string password)
        {
            _login = login ?? "";
            _password = password ?? "";
        }

        /// <summary>
        /// A refused TCP connection throws SocketException; refused credentials leave CanConnect
        /// false.
        /// </summary>
        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            Close();
            var (connection, welcome) = await OpenAsync(cancellationToken).ConfigureAwait(false);
            CanConnect = welcome.Accepted;
            if (!welcome.Accepted)
            {
                connection.Dispose();
                return;
            }

            Settings.Caption = welcome.Caption;
            Settings.Inn = welcome.Inn;
            var version = Version.Parse(welcome.Version);
            DisplayVersion = new Version(version.Major, version.Minor, Math.Max(0, version.Build), Math.Max(0, version.Revision));
            _channels = (welcome.Channels ?? new List<WireChannel>()).Select(c => new NetVideoChannel(this, c)).ToList();

            var lifetime = new CancellationTokenSource();
            lock (_sync)
            {
                _connection = connection;
                _lifetime = lifetime;
            }

            _ = WatchAsync(connection, lifetime.Token);
        }

        public void Close()
        {
            lock (_sync)
            {
                _lifetime?.Cancel();
                _connection?.Dispose();
                _lifetime = null;
                _connection = null;
            }
        }

        /// <summary>
        /// Opens a new signed-in connection; every subscription uses one of its own.
        /// </summary>
        internal async Task<(WireConnection, WireMessage)> OpenAsync(CancellationToken cancellationToken)
        {
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(Host, Port, cancellationToken).ConfigureAwait(false);
                var connection = new WireConnection(client);
                await connection.SendAsync(new WireMessage { Type = "login", Login = _login, Password = _password }, cancellationToken).ConfigureAwait(false);
                var welcome = await connection.ReceiveAsync(cancellationToken).ConfigureAwait(false)
                              ?? throw new IOException("The server closed the connection during sign-in.");
                return (connection, welcome);
            }
            catch (Exception)
            {
                client.Dispose();
                throw;
            }
        }

        internal async Task<WireConnection> OpenSignedInAsync(CancellationToken cancellationToken)
        {
            var (connection, welcome) = await OpenAsync(cancellationToken).ConfigureAwait(false);
            if (!welcome.Accepted)
            {
                connection.Dispose();
                throw new UnauthorizedAccessException("The server refused the credentials.");
            }

            return connection;
        }

        private async Task WatchAsync(WireConnection connection, CancellationToken token)
        {
            try
            {
                while (await connection.ReceiveAsync(token).ConfigureAwait(false) != null)
                {
                }
            }
            catch (Exception)
            {
            }

            if (!token.IsCancellationRequested)
            {
                CanConnect = false;
                Disconnected?.Invoke(this, new DisconnectedEventArgs());
            }
        }
    }
}
