/*
 * Pumps messages from a shared ConcurrentQueue into a bounded channel of 50, which consumers read
 * through VideoStream. StartReceiving stores the playback settings and starts a background loop.
 * The loop pauses while CanPlay is false, drops messages whose SequenceID PlaybackSettings
 * rejects, and raises NeedContinue while the queue is empty. Dispose completes the channel and
 * cancels the loop's token.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Common.Annotations;
using Core.Messages;
using NetVideo.Archive;

namespace NetVideoServer
{
    internal class MessageReceiver : IMessageReceiver
    {
        public MessageReceiver([NotNull] ConcurrentQueue<ChannelMessage> messagesQueue)
        {
            MessagesQueue = messagesQueue ?? throw new ArgumentNullException(nameof(messagesQueue));
            LifetimeTokenSource = new CancellationTokenSource();

            InitChannel();
        }

        public event EventHandler NeedContinue;

        public ChannelReader<ChannelMessage> VideoStream => _channel.Reader;

        public bool CanPlay { get; set; } = true;

        private PlaybackSettings PlaybackSettings { get; set; }

        private Channel<ChannelMessage> _channel;

        private ChannelWriter<ChannelMessage> VideoStreamWriter => _channel.Writer;

        private CancellationTokenSource LifetimeTokenSource { get; }

        private ConcurrentQueue<ChannelMessage> MessagesQueue { get; }

        private bool _isDisposed;

        private const int MaxChannelCapacity = 50;

        public void StartReceiving(PlaybackSettings playbackSettings)
        {
            PlaybackSettings = playbackSettings ?? throw new ArgumentNullException(nameof(playbackSettings));

            // PlaybackSettings is assigned before the loop starts, so the loop never sees it null.
            Task.Run(async () => await StartReceiving(LifetimeTokenSource.Token).ConfigureAwait(false));
        }

        private async Task StartReceiving(CancellationToken token)
        {
            // The loop polls with short delays; cancelling the token makes a pending Task.Delay
            // throw OperationCanceledException, which ends the loop.
            await Task.Delay(1, token)
                      .ConfigureAwait(false);

            while (!token.IsCancellationRequested)
            {
                if (!CanPlay)
                {
                    await Task.Delay(10, token)
                              .ConfigureAwait(false);
                    continue;
                }

                if (MessagesQueue.TryDequeue(out ChannelMessage message))
                {
                    if (!PlaybackSettings.Verify(message.SequenceID))
                    {
                        continue;
                    }

                    // TryWrite returns false while the channel holds 50 messages. The message is
                    // retried every millisecond until it fits, or until the settings stop
                    // accepting its SequenceID, at which point it is dropped.
                    while (!VideoStreamWriter.TryWrite(message) && PlaybackSettings.Verify(message.SequenceID))
                    {
                        await Task.Delay(1, token)
                                  .ConfigureAwait(false);
                    }
                }
                else
                {
                    // This is raised about once per millisecond while the queue stays empty, so
                    // handlers run that often.
                    NeedContinue?.Invoke(this, EventArgs.Empty);
                    await Task.Delay(1, token)
                              .ConfigureAwait(false);
                }

                message = null;
            }
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            // Completing the writer lets readers drain VideoStream and then see its end; the flag
            // makes repeated calls return early.
            VideoStreamWriter.Complete();
            LifetimeTokenSource.Cancel();
            LifetimeTokenSource.Dispose();
        }

        private void InitChannel()
        {
            // SingleWriter matches the single pump loop. Synchronous continuations are off, so
            // reader code does not run on the loop's thread during a write.
            _channel = Channel.CreateBounded<ChannelMessage>(new BoundedChannelOptions(MaxChannelCapacity)
                                                             {
                                                                 FullMode = BoundedChannelFullMode.Wait,
                                                                 SingleReader = false,
                                                                 SingleWriter = true,
                                                                 AllowSynchronousContinuations = false
                                                             });
        }
    }
}
