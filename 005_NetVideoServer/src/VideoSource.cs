/*
 * Bridges a realtime subscription into an unbounded channel. Each NewMedia packet that is a
 * NetVideoImage is converted by ImageConverter and written to the channel, and consumers read it
 * through VideoStream. The handler is attached in the constructor and detached in Dispose. Dispose
 * also closes the subscription and completes the writer, so readers see the stream end. A disposed
 * flag makes packets that arrive later return early.
 */
using System;
using System.Threading.Channels;
using Common.Annotations;
using Core;
using Core.Logging;
using Core.Messages;
using Microsoft.Extensions.Logging;
using NetVideo;

namespace NetVideoServer
{
    internal class VideoSource : IRawVideoSource, IDisposable
    {
        private bool _isDisposed;
        private readonly Channel<ChannelMessage> _videoSource;

        private RealtimeVideoSubscription Subscription { get; }

        /// <inheritdoc />
        public ChannelReader<ChannelMessage> VideoStream => _videoSource.Reader;
        private ChannelWriter<ChannelMessage> VideoStreamWriter => _videoSource.Writer;

        public IChannel Channel { get; }
        public bool IsSubstream { get; }

        public VideoSource([NotNull] IChannel channel, bool isSubstream,
            [NotNull] RealtimeVideoSubscription subscription)
        {
            var options = new UnboundedChannelOptions
            {
                SingleReader = false, // Выборка будет через Select
                SingleWriter = true,
                AllowSynchronousContinuations = false // Запись будет из сети
            };

            _videoSource = System.Threading.Channels.Channel.CreateUnbounded<ChannelMessage>(options);

            Channel = channel ?? throw new ArgumentNullException(nameof(channel));
            IsSubstream = isSubstream;
            Subscription = subscription ??
                           throw new ArgumentNullException(nameof(subscription));
            Subscription.NewMedia += SubscriptionOnNewMedia;
        }

        /// <summary>
        /// Being async void, this handler cannot pass exceptions to the subscription, so it ignores
        /// cancellation and logs other failures here; packets that are not images are dropped.
        /// </summary>
        private async void SubscriptionOnNewMedia(object sender, MediaPacket mediaPacket)
        {
            if (_isDisposed)
            {
                return;
            }

            try
            {
                if (mediaPacket is NetVideoImage image)
                {
                    var videoMessage = ImageConverter.ToVideoMessage(image);
                    // The channel is unbounded, so the write does not wait for space; once Dispose
                    // has completed the writer, a late write throws and is logged by the general
                    // catch.
                    await VideoStreamWriter.WriteAsync(videoMessage)
                                           .ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception exception)
            {
                Logger.Log(exception, LogLevel.Error);
            }
        }

        public void Dispose()
        {
            // Set first so that handlers starting after this point return before writing.
            _isDisposed = true;
            Subscription.NewMedia -= SubscriptionOnNewMedia;
            Subscription.Close();
            VideoStreamWriter.TryComplete();
        }
    }
}
