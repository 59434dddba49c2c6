// Stands in for the recording server's client library (NetVideo.Archive): archive playback and
// the archive records of a server, over a connection of their own.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NetVideo.Archive;

namespace NetVideo
{
    public class NetVideoArchive
    {
        private readonly NetVideoServer _server;

        internal NetVideoArchive(NetVideoServer server)
        {
            _server = server;
        }

        public NetVideoArchiveSubscription Subscribe()
        {
            return new NetVideoArchiveSubscription(_server);
        }
    }
}

namespace NetVideo.Archive
{
    public enum ArchivePlayDirection
    {
        Forward,
        Backward
    }

    public enum RecordsDetalization
    {
        Minutes,
        Seconds
    }

    public struct TimeRange
    {
        public TimeRange(DateTime begin, DateTime end)
        {
            Begin = begin;
            End = end;
        }

        public DateTime Begin { get; }
        public DateTime End { get; }
    }

    public class ArchiveRecord
    {
        public DateTime BeginTime { get; set; }
        public DateTime EndTime { get; set; }
    }

    public class ChannelPlaybackSettings
    {
        public bool IsPlayRecord { get; set; }
        public bool IsPlayAudio { get; set; }
    }

    public class ChannelPlaybackSettingsCollection
    {
        private readonly ConcurrentDictionary<int, ChannelPlaybackSettings> _channels = new ConcurrentDictionary<int, ChannelPlaybackSettings>();

        public ChannelPlaybackSettings this[int channelId] => _channels.GetOrAdd(channelId, _ => new ChannelPlaybackSettings());

        internal IEnumerable<KeyValuePair<int, ChannelPlaybackSettings>> All => _channels;
    }

    public class PlaybackSettings
    {
        public enum StreamSpeed
        {
            AllChannelsAllFrames
        }

        private int _sequenceId;

        public DateTime Position { get; set; }
        public ArchivePlayDirection Direction { get; set; }
        public StreamSpeed Speed { get; set; }

        /// <summary>
        /// Seek to Position; otherwise playback goes on from where the last one stopped.
        /// </summary>
        public bool ForceRewind { get; set; }

        public ChannelPlaybackSettingsCollection Channels { get; } = new ChannelPlaybackSettingsCollection();

        internal int SequenceId
        {
            get => Volatile.Read(ref _sequenceId);
            set => Volatile.Write(ref _sequenceId, value);
        }

        /// <summary>
        /// True only for packets of the latest applied settings.
        /// </summary>
        public bool Verify(int sequenceId)
        {
            return sequenceId != 0 && sequenceId == SequenceId;
        }
    }

    public class ArchiveRecords
    {
        private readonly NetVideoArchiveSubscription _subscription;

        internal ArchiveRecords(NetVideoArchiveSubscription subscription)
        {
            _subscription = subscription;
        }

        public Task<IReadOnlyList<ArchiveRecord>> GetRecordsAsync(int channelId, TimeRange range, RecordsDetalization detalization, CancellationToken cancellationToken)
        {
            return _subscription.RequestRecordsAsync(channelId, range, cancellationToken);
        }
    }

    public class NetVideoArchiveSubscription
    {
        private static readonly object EndOfRecordingMark = new object();

        private readonly NetVideoServer _server;
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        private readonly object _sync = new object();
        private readonly Queue<(object Item, int Sequence)> _pending = new Queue<(object, int)>();
        private readonly ConcurrentDictionary<int, TaskCompletionSource<IReadOnlyList<ArchiveRecord>>> _recordRequests =
            new ConcurrentDictionary<int, TaskCompletionSource<IReadOnlyList<ArchiveRecord>>>();
        private WireConnection _connection;
        private int _sequence;
        private int _currentSequence;
        private int _requestId;
        private int _dispatching;
        private bool _paused;
        private Task _controlSends = Task.CompletedTask;

        internal NetVideoArchiveSubscription(NetVideoServer server)
        {
            _server = server;
            Records = new ArchiveRecords(this);
        }

        public event EventHandler<MediaPacket> NewMedia;
        public event EventHandler EndOfRecording;

        public bool IsConnected => _connection != null;

        public ArchiveRecords Records { get; }

        public async Task ConnectAsync(CancellationToken cancellationToken)
        {
            if (_connection != null)
                return;
            var connection = await _server.OpenSignedInAsync(cancellationToken).ConfigureAwait(false);
            _connection = connection;
            _ = ReadAsync(connection, _lifetime.Token);
        }

        public PlaybackSettings CreatePlaybackSettings()
        {
            return new PlaybackSettings();
        }

        public async Task ApplyPlaybackSettingsAsync(PlaybackSettings settings, CancellationToken cancellationToken)
        {
            var connection = _connection ?? throw new InvalidOperationException("The archive subscription is not connected.");
            var sequence = Interlocked.Increment(ref _sequence);
            lock (_sync)
            {
                // Packets of earlier requests still held back are stale now.
                _pending.Clear();
                _currentSequence = sequence;
                settings.SequenceId = sequence;
            }

            var channels = settings.Channels.All.Where(c => c.Value.IsPlayRecord).ToList();
            await connection.SendAsync(new WireMessage
            {
                Type = "play",
                Seq = sequence,
                Time = settings.Position,
                Backward = settings.Direction == ArchivePlayDirection.Backward,
                Rewind = settings.ForceRewind,
                ChannelIds = channels.Select(c => c.Key).ToArray(),
                Audio = channels.Any(c => c.Value.IsPlayAudio)
            }, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// NewMedia is not raised again until Continue.
        /// </summary>
        public void Pause()
        {
            lock (_sync)
            {
                if (_paused)
                    return;
                _paused = true;
                SendControl("pause");
            }
        }

        public void Continue()
        {
            lock (_sync)
            {
                if (_paused)
                    SendControl("continue");
                _paused = false;
            }

            Dispatch();
        }

        public void Close()
        {
            _lifetime.Cancel();
            _connection?.Dispose();
            foreach (var request in _recordRequests.Values)
                request.TrySetCanceled();
        }

        internal async Task<IReadOnlyList<ArchiveRecord>> RequestRecordsAsync(int channelId, TimeRange range, CancellationToken cancellationToken)
        {
            var connection = _connection ?? throw new InvalidOperationException("The archive subscription is not connected.");
            var requestId = Interlocked.Increment(ref _requestId);
            var completion = new TaskCompletionSource<IReadOnlyList<ArchiveRecord>>(TaskCreationOptions.RunContinuationsAsynchronously);
            _recordRequests[requestId] = completion;
            try
            {
                using (cancellationToken.Register(() => completion.TrySetCanceled()))
                {
                    await connection.SendAsync(new WireMessage { Type = "records", RequestId = requestId, ChannelId = channelId, From = range.Begin, To = range.End }, cancellationToken).ConfigureAwait(false);
                    return await completion.Task.ConfigureAwait(false);
                }
            }
            finally
            {
                _recordRequests.TryRemove(requestId, out _);
            }
        }

        /// <summary>
        /// Called under the lock and chained, so the server gets pause and continue in the order
        /// they were decided.
        /// </summary>
        private void SendControl(string type)
        {
            var connection = _connection;
            if (connection == null)
                return;
            var token = _lifetime.Token;
            _controlSends = _controlSends
                .ContinueWith(_ => connection.SendAsync(new WireMessage { Type = type }, token), TaskScheduler.Default)
                .Unwrap();
        }

        private async Task ReadAsync(WireConnection connection, CancellationToken token)
        {
            try
            {
                WireMessage message;
                while ((message = await connection.ReceiveAsync(token).ConfigureAwait(false)) != null)
                {
                    if (message.Type == "records")
                    {
                        if (_recordRequests.TryGetValue(message.RequestId, out var request))
                        {
                            request.TrySetResult((message.Records ?? new List<DateTime[]>())
                                .Select(r => new ArchiveRecord { BeginTime = r[0], EndTime = r[1] })
                                .ToList());
                        }

                        continue;
                    }

                    var item = message.Type == "end" ? EndOfRecordingMark : MediaPacket.FromWire(message);
                    if (item == null)
                        continue;

                    lock (_sync)
                    {
                        if (message.Seq != _currentSequence)
                            continue;
                        _pending.Enqueue((item, message.Seq));
                    }

                    Dispatch();
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Raises the held packets in order while not paused; one caller raises at a time.
        /// </summary>
        private void Dispatch()
        {
            while (Interlocked.CompareExchange(ref _dispatching, 1, 0) == 0)
            {
                try
                {
                    while (true)
                    {
                        (object Item, int Sequence) next;
                        lock (_sync)
                        {
                            if (_paused || _pending.Count == 0)
                                break;
                            next = _pending.Dequeue();
                        }

                        if (next.Item == EndOfRecordingMark)
                            EndOfRecording?.Invoke(this, EventArgs.Empty);
                        else
                            NewMedia?.Invoke(this, (MediaPacket)next.Item);
                    }
                }
                finally
                {
                    Volatile.Write(ref _dispatching, 0);
                }

                lock (_sync)
                {
                    if (_paused || _pending.Count == 0)
                        return;
                }
            }
        }
    }
}
