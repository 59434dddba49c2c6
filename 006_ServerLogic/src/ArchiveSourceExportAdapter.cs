/*
 * Wraps an archive video source as an export source. A background pump reads channel messages from
 * the source, copies each video or audio frame's native memory into a new export data handle and
 * writes the result into a bounded output channel that export readers consume. Server and channel
 * names are read once at construction, and the end-of-recording and disconnect events are
 * forwarded to the wrapped source. The output channel completes on disconnect, when the pump ends,
 * on a pump exception (carrying it) or on Dispose, which also cancels the pump and disposes the
 * wrapped source. Start must be called before any messages flow.
 */
using System;
using Common.Annotations;
using Core;
using Core.Messages;
using Export;
using System.Threading.Channels;
using System.Threading.Tasks;
using System.Threading;

namespace ServerLogic
{
    public class ArchiveSourceExportAdapter : IExportSource
    {
        private readonly IArchiveVideoSource _archiveVideoSource;
        private readonly Channel<IExportMessage> _messages;

        private CancellationTokenSource _lifetimeToken;

        /// <summary>
        /// Имя сервера-источника
        /// </summary>
        public string ServerName { get; }

        /// <summary>
        /// Имя камеры
        /// </summary>
        public string ChannelName { get; }

        /// <summary>
        /// Событие, возникающее при закрытии ресурса(окончание записи, ошибка,закрытие омента записи)
        /// </summary>
        public event EventHandler EndOfRecording
        {
            add => _archiveVideoSource.EndOfRecording += value;
            remove => _archiveVideoSource.EndOfRecording -= value;
        }

        public event EventHandler Disconnected
        {
            add => _archiveVideoSource.Disconnected += value;
            remove => _archiveVideoSource.Disconnected -= value;
        }

        public ChannelReader<IExportMessage> VideoStream => _messages.Reader;

        private ChannelWriter<IExportMessage> _messagesWriter => _messages.Writer;

        public ArchiveSourceExportAdapter([NotNull] IArchiveVideoSource archiveVideoSource)
        {
            // With a capacity of five and Wait mode, the pump pauses when readers fall behind, so
            // the output never holds more than five converted frames. Only the pump writes, hence
            // SingleWriter.
            _messages = Channel.CreateBounded<IExportMessage>(new BoundedChannelOptions(5)
            {
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = false,
                SingleWriter = true,
                AllowSynchronousContinuations = false
            });
            // Cancelled in Dispose and linked with the caller's token in Start, so either one
            // stops the pump.
            _lifetimeToken = new CancellationTokenSource();

            _archiveVideoSource = archiveVideoSource ?? throw new ArgumentNullException(nameof(archiveVideoSource));

            // These names are read from the source's channel here and then kept as fixed strings
            // for the adapter's lifetime.
            ServerName = archiveVideoSource.Channel.ServerOwner.Name;
            ChannelName = archiveVideoSource.Channel.Name;

            // A disconnect completes the output so readers finish instead of waiting forever. At the
            // end of the records the source completes its stream once the messages it still holds
            // are read, and the pump then completes the output.
            _archiveVideoSource.Disconnected += HandleArchiveEvent;
        }

        private void HandleArchiveEvent(object sender, EventArgs e)
        {
            _messagesWriter.TryComplete();
        }

        public async Task Start(CancellationToken cancellationToken)
        {
            var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_lifetimeToken.Token, cancellationToken);

            // Fire-and-forget: Start returns at once; a cancellation or conversion exception inside
            // the pump completes the output with that exception.
            Task.Run(async () => await ProcessMessages(linkedTokenSource.Token));
        }

        private async Task ProcessMessages(CancellationToken cancellationToken)
        {
            try
            {
                // WaitToReadAsync returns false once the source's stream is completed and drained,
                // which ends the loop normally. Cancellation throws OperationCanceledException
                // into the catch below. When TryRead finds nothing, the loop simply waits again.
                while (await _archiveVideoSource.VideoStream.WaitToReadAsync(cancellationToken))
                {
                    if (_archiveVideoSource.VideoStream.TryRead(out var channelMessage))
                    {
                        var exportMessage = ConvertMessage(channelMessage);

                        // WriteAsync waits while the output already holds five messages, which
                        // throttles reading from the source.
                        await _messagesWriter.WriteAsync(exportMessage,cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            catch (Exception ex)
            {
                // Completing with the exception lets readers see the failure when they read. The
                // plain TryComplete below then does nothing, because the writer is already
                // completed.
                _messagesWriter.TryComplete(ex);
            }

            _messagesWriter.TryComplete();
        }

        /// <summary>
        /// Message types other than video or audio map to null, and that null is written to the
        /// output as is.
        /// </summary>
        private IExportMessage ConvertMessage(IChannelMessage channelMessage)
        {
            switch (channelMessage)
            {
                case IVideoMessage videoMessage:
                    return ConvertVideo(videoMessage);

                case IAudioMessage audioMessage:
                    return ConvertAudio(audioMessage);

                default:
                    return null;
            }
        }

        private IExportMessage ConvertAudio(IAudioMessage audioMessage)
        {
            var exportData = ConvertData(audioMessage.Data);
            if (exportData == null)
            {
                throw new ArgumentNullException(nameof(audioMessage.Data));
            }

            return new ExportAudioMessage
            {
                Data = exportData,
                AudioCodecType = audioMessage.AudioCodecType,
                Timestamp = audioMessage.Timestamp,
                SampleRate = audioMessage.SampleRate,
            };
        }

        private IExportMessage ConvertVideo(IVideoMessage videoMessage)
        {
            var exportData = ConvertData(videoMessage.Data);
            if (exportData == null)
            {
                throw new ArgumentNullException(nameof(videoMessage.Data));
            }

            return new ExportVideoMessage
            {
                CodecType = videoMessage.CodecType,
                Data = exportData,
                IsKeyFrame = videoMessage.IsKeyFrame,
                Timestamp = videoMessage.Timestamp
            };
        }

        /// <summary>
        /// Returns null when the frame data is not a SafeNativeMemoryHandle; both callers turn that
        /// null into an ArgumentNullException, which ends the pump. Otherwise it allocates a handle
        /// of the same Size and copies that many bytes, so each export message owns its own memory
        /// rather than the source frame's.
        /// </summary>
        private unsafe IMessageData ConvertData(IFrameData data)
        {
            var handle = data as SafeNativeMemoryHandle;
            if (handle == null)
                return null;

            var newHandle = new ExportMessageDataHandle(handle.Size);
            Buffer.MemoryCopy(handle.DangerousGetHandle().ToPointer(), newHandle.DangerousGetHandle().ToPointer(),
                (long)handle.Size, (long)handle.Size);
            return newHandle;
        }

        /// <summary>
        /// Unsubscribes first so the disconnect handler cannot run during teardown. It then
        /// completes the output, cancels the pump through the lifetime token and finally disposes
        /// the wrapped source.
        /// </summary>
        public void Dispose()
        {
            _archiveVideoSource.Disconnected -= HandleArchiveEvent;

            _messagesWriter.TryComplete();
            _lifetimeToken.Cancel();
            _archiveVideoSource.Dispose();
        }
    }
}
