// Stands in for the recording server's client library (NetVideo): a camera channel of a server
// and its live video subscription.
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;

namespace NetVideo
{
    public class NetVideoChannel : INotifyPropertyChanged
    {
        internal NetVideoChannel(NetVideoServer server, WireChannel channel)
        {
            Server = server;
            ChannelID = channel.Id;
            Name = channel.Name;
            Location = channel.Location;
            IsEnabled = channel.Enabled;
            CanRealtimeVideo = channel.Live;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public NetVideoServer Server { get; }
        public int ChannelID { get; }
        public string Name { get; }
        public string Location { get; }
        public bool IsEnabled { get; }
        public bool CanRealtimeVideo { get; }

        public RealtimeVideoSubscription Subscribe()
        {
            return new RealtimeVideoSubscription(this);
        }
    }

    public class RealtimeVideoSubscription
    {
        private readonly NetVideoChannel _channel;
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        private WireConnection _connection;

        internal RealtimeVideoSubscription(NetVideoChannel channel)
        {
            _channel = channel;
        }

        public event EventHandler<MediaPacket> NewMedia;

        public bool UseSubstream { get; set; }

        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            var connection = await _channel.Server.OpenSignedInAsync(cancellationToken).ConfigureAwait(false);
            _connection = connection;
            await connection.SendAsync(new WireMessage { Type = "live", ChannelId = _channel.ChannelID, Substream = UseSubstream }, cancellationToken).ConfigureAwait(false);
            _ = ReadAsync(connection, _lifetime.Token);
        }

        private async Task ReadAsync(WireConnection connection, CancellationToken token)
        {
            try
            {
                WireMessage message;
                while ((message = await connection.ReceiveAsync(token).ConfigureAwait(false)) != null)
                {
                    var packet = MediaPacket.FromWire(message);
                    if (packet != null)
                        NewMedia?.Invoke(this, packet);
                }
            }
            catch (Exception)
            {
            }
        }

        public void Close()
        {
            _lifetime.Cancel();
            _connection?.Dispose();
        }
    }
}
