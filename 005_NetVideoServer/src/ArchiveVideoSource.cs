/*
 * Turns an archive subscription into a playback stream for one channel. The subscription raises
 * NewMedia; OnSubscriptionNewMedia keeps packets that match the current playback settings,
 * converts them to messages and puts them on a queue it shares with a MessageReceiver, which feeds
 * VideoStream. The queue length drives Pause and Continue on the subscription, and the receiver's
 * NeedContinue signal resumes it. StartSource must run first to connect and start the receiver.
 * SetParameters replaces the receiver and reapplies the settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Common.Annotations;
using Core;
using Core.Messages;
using NetVideo;
using NetVideo.Archive;

namespace NetVideoServer
{
    public class ArchiveVideoSource : IArchiveVideoSource
    {
        /// <summary>
        /// One limit for each remote call: connecting, applying settings and querying records.
        /// </summary>
        private readonly TimeSpan ArchiveActionTimeout = TimeSpan.FromSeconds(10);
        private const int MaxChannelCapacity = 50;
        /// <summary>
        /// Thresholds for queue back-pressure in OnSubscriptionNewMedia. Above 20 queued messages
        /// the subscription is paused, and below 5 it is resumed. Counts from 5 to 20 leave it as
        /// it is.
        /// </summary>
        private const int BeginPauseBufferCapacity = 20;
        private const int BeginPlayBufferCapacity = 5;
        private bool _isDisposed = false;
        private readonly object _subLocker = new object();
        private readonly CancellationTokenSource LifetimeTokenSource = new CancellationTokenSource();
        private MessageReceiver _messageReceiver;

        #region IArchiveVideoSource

        public event EventHandler Disconnected;
        /// <summary>
        /// Handlers are attached to the subscription itself, so they fire on the same event that
        /// sets RecordsEnded.
        /// </summary>
        public event EventHandler EndOfRecording
        {
            add { Subscription.EndOfRecording += value; }
            remove { Subscription.EndOfRecording -= value; }
        }

        public IChannel Channel { get; }

        public bool IsSubstream { get; }
        /// <summary>
        /// Reads through the current receiver on each access. After SetParameters, a reader
        /// obtained earlier belongs to the disposed receiver, so callers must fetch it again.
        /// </summary>
        public ChannelReader<ChannelMessage> VideoStream => _messageReceiver.VideoStream;
        /// <summary>
        /// Set by the subscription's end-of-recording event and cleared by SetParameters;
        /// OnNeedContinue uses it to finish the stream.
        /// </summary>
        public bool RecordsEnded { get; private set; }

        /// <summary>
        /// Applies to the current receiver only. InitReceiver does not copy the value into the
        /// receiver it creates.
        /// </summary>
        public bool CanPlay
        {
            get => _messageReceiver.CanPlay;
            set => _messageReceiver.CanPlay = value;
        }

        #endregion

        /// <summary>
        /// The queue is written here and read by the receiver. The receiver is created but not
        /// started until StartSource.
        /// </summary>
        public ArchiveVideoSource([NotNull] IChannel channel, [NotNull] NetVideoArchiveSubscription subscription)
        {
            Channel = channel ?? throw new ArgumentNullException(nameof(channel));
            Subscription = subscription ?? throw new ArgumentNullException(nameof(subscription));
            PlaybackSettings = Subscription.CreatePlaybackSettings();
            MessagesQueue = new ConcurrentQueue<ChannelMessage>();
            _messageReceiver = new MessageReceiver(MessagesQueue);
            _messageReceiver.NeedContinue += OnNeedContinue;
            Subscription.NewMedia += OnSubscriptionNewMedia;
            Subscription.EndOfRecording += OnSubscriptionEndOfRecording;
            Channel.ChannelDisconnected += OnChannelDisconnected;
        }

        private void OnChannelDisconnected(object sender, EventArgs e)
        {
            Disconnected?.Invoke(this, EventArgs.Empty);
        }

        private void OnSubscriptionEndOfRecording(object sender, EventArgs e)
        {
            RecordsEnded = true;
        }

        /// <summary>
        /// Without a position, playback starts today at 02:00 local time. A given offset is
        /// converted to local time, so 10:00+00:00 becomes 12:00 on a machine at UTC+2.
        /// </summary>
        public async Task StartSource(DateTimeOffset? initialPosition)
        {
            try
            {
                PlaybackSettings.Position = initialPosition.HasValue ? initialPosition.Value.LocalDateTime : DateTime.Today.AddHours(2);

                // One 10 second timeout covers both connecting and applying the settings. If
                // either fails, the receiver is not started and the caller gets the exception.
                using (var tokenSource = new CancellationTokenSource(ArchiveActionTimeout))
                {
                    if (!Subscription.IsConnected)
                        await Subscription.ConnectAsync(tokenSource.Token).ConfigureAwait(false);

                    // Indexes the settings by this source's channel ID, so that channel must exist
                    // in the settings the subscription created.
                    PlaybackSettings.Channels[Channel.ChannelID].IsPlayRecord = true;
                    PlaybackSettings.Channels[Channel.ChannelID].IsPlayAudio = true;
                    PlaybackSettings.Direction = ArchivePlayDirection.Forward;
                    PlaybackSettings.Speed = PlaybackSettings.StreamSpeed.AllChannelsAllFrames;
                    PlaybackSettings.ForceRewind = true;

                    await Subscription.ApplyPlaybackSettingsAsync(PlaybackSettings, tokenSource.Token).ConfigureAwait(false);
                }
                // Started only after the settings were applied, so the receiver reads with the
                // settings the archive accepted.
                _messageReceiver.StartReceiving(PlaybackSettings);
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// The old receiver is unhooked before disposal so it cannot trigger OnNeedContinue during
        /// the change. A Direction above zero means forward, and zero or below means backward. A
        /// new position also forces a rewind.
        /// </summary>
        public async Task SetParameters(ArchivePlayerParameters parameters, CancellationToken cancellationToken)
        {
            try
            {
                _messageReceiver.NeedContinue -= OnNeedContinue;
                _messageReceiver.Dispose();

                RecordsEnded = false;

                if (parameters.Position.HasValue)
                {
                    PlaybackSettings.Position = parameters.Position.Value.LocalDateTime;
                    PlaybackSettings.ForceRewind = true;
                }

                if (parameters.Direction.HasValue)
                {
                    if (parameters.Direction.Value > 0)
                        PlaybackSettings.Direction = ArchivePlayDirection.Forward;
                    else
                        PlaybackSettings.Direction = ArchivePlayDirection.Backward;
                }

                // The action stops at whichever comes first: the 10 second timeout or the caller's
                // token.
                using (var timeoutSource = new CancellationTokenSource(ArchiveActionTimeout))
                using (var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutSource.Token, cancellationToken))
                {
                    await Subscription.ApplyPlaybackSettingsAsync(PlaybackSettings, tokenSource.Token).ConfigureAwait(false);
                }

                InitReceiver();
                // Resumes the subscription in case back-pressure paused it before the change.
                Continue();
            }
            catch (Exception)
            {
                // The old receiver is disposed already; a new one keeps the stream readable for
                // another try, and the caller learns that the settings were not applied.
                InitReceiver();
                throw;
            }
        }

        /// <summary>
        /// Collects the start and end dates of every record on the channel, without duplicates. A
        /// record from 23:00 on one day to 01:00 on the next adds both days. Days strictly inside a
        /// longer record are not added. Any failure, including the timeout, returns an empty list.
        /// </summary>
        public async Task<IReadOnlyList<DateTime>> GetAvailableDatesAsync()
        {
            using (var tokenSource = new CancellationTokenSource(ArchiveActionTimeout))
            {
                var dates = new List<DateTime>();

                try
                {
                    var records = await Subscription.Records.GetRecordsAsync(Channel.ChannelID, new TimeRange(DateTime.MinValue, DateTime.MaxValue), (RecordsDetalization)1, tokenSource.Token);
                    dates = records.Select(interval => interval.BeginTime.Date)
                        .Concat(records.Select(interval => interval.EndTime.Date))
                        .ToList()
                        .Distinct()
                        .ToList();
                }
                catch (Exception)
                {
                }

                return dates;
            }
        }

        /// <summary>
        /// Serialised with Pause, because it is called from the media handler, from the receiver's
        /// signal and from outside callers.
        /// </summary>
        public void Continue()
        {
            lock (_subLocker)
                Subscription.Continue();
        }

        public void Pause()
        {
            lock (_subLocker)
                Subscription.Pause();
        }

        private void OnSubscriptionNewMedia(object sender, MediaPacket mediaPacket)
        {
            // Packets whose player sequence does not match the current settings are dropped, such
            // as packets left over from before a settings change.
            if (PlaybackSettings.Verify(mediaPacket.PlayerSequenceID))
            {
                if (mediaPacket is NetVideoAudio audio)
                {
                    var audioMessage = ImageConverter.ToAudioMessage(audio);
                    MessagesQueue.Enqueue(audioMessage);
                }

                if (mediaPacket is NetVideoImage image)
                {
                    var videoMessage = ImageConverter.ToVideoMessage(image);
                    MessagesQueue.Enqueue(videoMessage);

                    // Only video messages are checked. Audio is queued without changing the pause
                    // state.
                    var count = MessagesQueue.Count;
                    if (count > BeginPauseBufferCapacity)
                    {
                        Pause();
                        return;
                    }

                    if (count < BeginPlayBufferCapacity)
                    {
                        Continue();
                    }
                }
            }
        }

        /// <summary>
        /// Reuses the same queue, so messages already queued survive the swap. The receiver is
        /// started before NeedContinue is hooked.
        /// </summary>
        private void InitReceiver()
        {
            _messageReceiver = new MessageReceiver(MessagesQueue);
            _messageReceiver.StartReceiving(PlaybackSettings);
            _messageReceiver.NeedContinue += OnNeedContinue;
        }

        private void OnNeedContinue(object sender, EventArgs e)
        {
            // After the end of the records an empty queue means every message has been handed to
            // the stream, so the stream is completed and its readers finish.
            if (RecordsEnded && MessagesQueue.IsEmpty)
                ((MessageReceiver)sender).Dispose();
            // Runs even after the receiver is disposed, which undoes any Pause made when the queue
            // passed 20.
            Continue();
        }

        private NetVideoArchiveSubscription Subscription { get; }

        private PlaybackSettings PlaybackSettings { get; }
        private ConcurrentQueue<ChannelMessage> MessagesQueue { get; }

        /// <summary>
        /// A second call returns at once. The receiver is detached before the subscription's events
        /// are removed and the subscription is closed.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            _messageReceiver.NeedContinue -= OnNeedContinue;
            _messageReceiver.Dispose();

            LifetimeTokenSource.Cancel();
            LifetimeTokenSource.Dispose();

            Subscription.NewMedia -= OnSubscriptionNewMedia;
            Subscription.EndOfRecording -= OnSubscriptionEndOfRecording;
            Channel.ChannelDisconnected -= OnChannelDisconnected;
            Subscription.Close();
        }
    }
}
