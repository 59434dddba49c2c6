/*
 * Exposes one NetVideo camera channel as an IChannel for its DominationServer. The constructor
 * caches the name, id and hierarchy, plus a marker built from the server address and channel id.
 * It then subscribes to the channel's PropertyChanged and the server's ConnectionLost. Property
 * changes refresh the cached values and turn enable or disable into ChannelConnected or
 * ChannelDisconnected, and loss of the server connection also raises ChannelDisconnected. The
 * video methods open NetVideo subscriptions and wrap them in video sources, while Dispose detaches
 * both handlers.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Annotations;
using Core;
using NetVideo;
using NetVideo.Archive;

namespace NetVideoServer
{
    internal class DominationChannel : IChannel
    {
        public DominationChannel(
            [NotNull] IServer serverOwner,
            [NotNull] NetVideoChannel channel)
        {
            ServerOwner = serverOwner ?? throw new ArgumentNullException(nameof(serverOwner));
            Channel = channel ?? throw new ArgumentNullException(nameof(channel));

            // ServerOwner and ChannelID must be set before GetHierarchy and GetMarker run, since
            // both read them. Marker and MarkerHash are computed only here, so a later ChannelID
            // change leaves them as they were.
            Name = GetCameraName(Channel);
            ChannelID = Channel.ChannelID;
            Hierarchy = GetHierarchy(Channel.Location);
            Marker = GetMarker();
            MarkerHash = UrlHash.Get(Marker);

            Channel.PropertyChanged += Channel_PropertyChanged;
            ServerOwner.ConnectionLost += OnServerConnectionLost;
        }

        public event EventHandler ChannelDisconnected;
        public event EventHandler ChannelConnected;
        public IServer ServerOwner { get; }

        /// <summary>
        /// A channel that cannot deliver realtime video is reported as hidden.
        /// </summary>
        public bool IsHidden
        {
            get { return !Channel.CanRealtimeVideo; }
        }

        public bool IsEnabled
        {
            get { return Channel.IsEnabled; }
        }

        public int ChannelID
        {
            get;
            private set;
        }
        public string Name { get; private set; }

        public string Hierarchy
        {
            get;
            private set;
        }

        public string Marker { get; }

        public string MarkerHash { get; }

        public NetVideoChannel Channel { get; }

        private static string GetCameraName(NetVideoChannel channel)
        {
            if (!string.IsNullOrWhiteSpace(channel.Name))
            {
                return channel.Name;
            }

            // The display number is one-based: ChannelID 0 with a blank name gives "Камера 1".
            return $"Камера {channel.ChannelID + 1}";
        }

        private string GetMarker()
        {
            // Example: host cam-srv, port 7000 and ChannelID 3 give "cam-srv:7000/3", which
            // UrlHash then turns into MarkerHash.
            return $"{Channel.Server.Host}:{Channel.Server.Port}/{ChannelID}";
        }

        /// <summary>
        /// Opens the main stream, with UseSubstream set to false. If connecting fails or is
        /// cancelled, the subscription is closed before the exception is rethrown, so a caller only
        /// ever receives a connected source.
        /// </summary>
        public async Task<IRawVideoSource> GetVideoSource1Async(CancellationToken cancellationToken)
        {
            RealtimeVideoSubscription api = Channel.Subscribe();
            api.UseSubstream = false;

            try
            {
                await api.ConnectAsync(cancellationToken).ConfigureAwait(false);

                return new VideoSource(this, false, api);
            }
            catch (Exception)
            {
                api.Close();

                throw;
            }
        }

        /// <summary>
        /// Works the same way as GetVideoSource1Async but requests the substream.
        /// </summary>
        public async Task<IRawVideoSource> GetVideoSource2Async(CancellationToken cancellationToken)
        {
            RealtimeVideoSubscription api = Channel.Subscribe();
            api.UseSubstream = true;

            try
            {
                await api.ConnectAsync(cancellationToken)
                    .ConfigureAwait(false);

                return new VideoSource(this, true, api);
            }
            catch (Exception)
            {
                api.Close();

                throw;
            }
        }

        /// <summary>
        /// The subscription comes from the server-wide archive rather than from this channel; the
        /// ArchiveVideoSource receives this channel alongside it.
        /// </summary>
        public async Task<IArchiveVideoSource> GetArchiveVideoSource(CancellationToken cancellationToken)
        {
            NetVideoArchiveSubscription api = ServerOwner.NetVideoServer.Archive.Subscribe();

            try
            {
                await api.ConnectAsync(cancellationToken).ConfigureAwait(false);

                return new ArchiveVideoSource(this, api);
            }
            catch (Exception)
            {
                api.Close();

                throw;
            }
        }

        private string GetHierarchy(string location)
        {
            // The server name is prefixed directly. For example, name "Office" and location
            // "/Floor1/" join to "Office/Floor1/", which the trim turns into "Office/Floor1". When
            // both are empty, the host:port pair stands in, or "unknown" if there is no host.
            location = ServerOwner.Name + location;
            if (string.IsNullOrWhiteSpace(location))
            {
                if (!string.IsNullOrWhiteSpace(Channel.Server.Host))
                {
                    return $"{Channel.Server.Host}:{Channel.Server.Port}";
                }

                return "unknown";
            }

            location = location.Trim('/', ' ');
            return location;
        }

        private void OnServerConnectionLost(object sender, EventArgs e)
        {
            ChannelDisconnected?.Invoke(this, EventArgs.Empty);
        }

        private void Channel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The IsEnabled branch has no early return, but no later branch can match the same
            // property name.
            if (e.PropertyName == "IsEnabled")
            {
                //камера была выключена, а теперь включена
                if (Channel.IsEnabled)
                {
                    ChannelConnected?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    ChannelDisconnected?.Invoke(this, EventArgs.Empty);
                }
            }

            if (e.PropertyName == "ChannelID")
            {
                ChannelID = Channel.ChannelID;
                return;
            }

            if (e.PropertyName == "Name")
            {
                Name = GetCameraName(Channel);
                return;
            }

            if (e.PropertyName == "Location")
            {
                Hierarchy = GetHierarchy(Channel.Location);
            }
        }

        /// <summary>
        /// Detaches the handlers added in the constructor, so the channel and server no longer hold
        /// or call into this wrapper. Video sources created earlier are not touched here.
        /// </summary>
        public void Dispose()
        {
            ServerOwner.ConnectionLost -= OnServerConnectionLost;
            Channel.PropertyChanged -= Channel_PropertyChanged;
        }
    }
}
