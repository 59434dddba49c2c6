// Stand-in recording server: signs clients in, sends live frames of a channel looped from the
// media at its frame rate, the archive records and archive playback (frames stamped with their
// recorded time, each with 8 kHz 16-bit mono PCM of a tone alongside, then an end-of-recording
// notice), and answers discovery probes. Disposing it drops every connection.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NetVideo;

namespace NetVideoStandIn
{
    public sealed class StandInServer : IDisposable
    {
        private const int AudioSampleRate = 8000;
        private const double ToneFrequency = 440;

        private readonly StandInSettings _settings;
        private readonly List<MediaFrame> _frames;
        private readonly TimeSpan _frameInterval;
        private readonly CancellationTokenSource _lifetime = new CancellationTokenSource();
        private readonly ConcurrentDictionary<WireConnection, bool> _connections = new ConcurrentDictionary<WireConnection, bool>();
        private TcpListener _listener;
        private UdpClient _discovery;
        private int _signIns;

        public StandInServer(StandInSettings settings, string folder)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _frames = MediaFile.Split(File.ReadAllBytes(Path.Combine(folder, settings.MediaFile)));
            if (_frames.Count == 0)
                throw new InvalidDataException("The media file holds no frames.");
            _frameInterval = TimeSpan.FromSeconds(1 / settings.FrameRate);
        }

        public int Port { get; private set; }
        public int DiscoveryPort { get; private set; }

        /// <summary>
        /// How many sign-ins were tried, accepted or not.
        /// </summary>
        public int SignIns => Volatile.Read(ref _signIns);

        public void Start()
        {
            var address = IPAddress.Parse(_settings.Host);
            _listener = new TcpListener(address, _settings.Port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;

            _discovery = new UdpClient(new IPEndPoint(address, _settings.DiscoveryPort));
            DiscoveryPort = ((IPEndPoint)_discovery.Client.LocalEndPoint).Port;

            _ = AcceptAsync(_lifetime.Token);
            _ = AnswerDiscoveryAsync(_lifetime.Token);
        }

        public void Dispose()
        {
            _lifetime.Cancel();
            _listener?.Stop();
            _discovery?.Dispose();
            foreach (var connection in _connections.Keys)
                connection.Dispose();
        }

        /// <summary>
        /// Today's records, as the settings give them by time of day.
        /// </summary>
        public IReadOnlyList<(DateTime Begin, DateTime End)> GetRecords()
        {
            var today = DateTime.Today;
            return _settings.Records
                .Select(r => (today + r.Start, today + r.Start + TimeSpan.FromSeconds(r.Seconds)))
                .OrderBy(r => r.Item1)
                .ToList();
        }

        private async Task AcceptAsync(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var client = await _listener.AcceptTcpClientAsync(token).ConfigureAwait(false);
                    _ = ServeAsync(new WireConnection(client), token);
                }
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
            }
        }

        private async Task AnswerDiscoveryAsync(CancellationToken token)
        {
            var answer = JsonSerializer.SerializeToUtf8Bytes(new { Host = _settings.Host, Port, INN = _settings.Inn });
            try
            {
                while (!token.IsCancellationRequested)
                {
                    var probe = await _discovery.ReceiveAsync(token).ConfigureAwait(false);
                    if (Encoding.ASCII.GetString(probe.Buffer) == WireConnection.DiscoveryProbe)
                        await _discovery.SendAsync(answer, probe.RemoteEndPoint, token).ConfigureAwait(false);
                }
            }
            catch (Exception) when (token.IsCancellationRequested)
            {
            }
            catch (SocketException)
            {
            }
        }

        private async Task ServeAsync(WireConnection connection, CancellationToken serverToken)
        {
            _connections[connection] = true;
            var session = new Session(connection, CancellationTokenSource.CreateLinkedTokenSource(serverToken));
            try
            {
                var login = await connection.ReceiveAsync(session.Token).ConfigureAwait(false);
                if (login == null || login.Type != "login")
                    return;

                Interlocked.Increment(ref _signIns);
                var accepted = login.Login == _settings.Login && login.Password == _settings.Password;
                await connection.SendAsync(new WireMessage
                {
                    Type = "welcome",
                    Accepted = accepted,
                    Caption = _settings.Caption,
                    Inn = _settings.Inn,
                    Version = _settings.Version,
                    Channels = accepted
                        ? _settings.Channels.Select(c => new WireChannel { Id = c.Id, Name = c.Name, Location = c.Location, Enabled = c.Enabled, Live = c.Live }).ToList()
                        : null
                }, session.Token).ConfigureAwait(false);
                if (!accepted)
                    return;

                WireMessage request;
                while ((request = await connection.ReceiveAsync(session.Token).ConfigureAwait(false)) != null)
                {
                    switch (request.Type)
                    {
                        case "live":
                            _ = SendLiveAsync(session, request.ChannelId, request.Substream);
                            break;
                        case "play":
                            var play = request;
                            session.StartPlayback(token => PlayAsync(session, play, token));
                            break;
                        case "pause":
                            session.SetPaused(true);
                            break;
                        case "continue":
                            session.SetPaused(false);
                            break;
                        case "records":
                            var records = GetRecords().Where(r => r.End > request.From && r.Begin < request.To);
                            await connection.SendAsync(new WireMessage
                            {
                                Type = "records",
                                RequestId = request.RequestId,
                                Records = records.Select(r => new[] { r.Begin, r.End }).ToList()
                            }, session.Token).ConfigureAwait(false);
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // A dropped connection ends its session.
            }
            finally
            {
                session.Dispose();
                _connections.TryRemove(connection, out _);
                connection.Dispose();
            }
        }

        private async Task SendLiveAsync(Session session, int channelId, bool substream)
        {
            var channel = _settings.Channels.FirstOrDefault(c => c.Id == channelId);
            if (channel == null || !channel.Enabled || !channel.Live)
                return;

            var clock = Stopwatch.StartNew();
            var start = DateTime.Now;
            try
            {
                for (long index = 0; !session.Token.IsCancellationRequested; index++)
                {
                    var frame = _frames[(int)(index % _frames.Count)];
                    await session.Connection.SendAsync(new WireMessage
                    {
                        Type = "video",
                        ChannelId = channelId,
                        Substream = substream,
                        Time = start + _frameInterval * index,
                        KeyFrame = frame.IsKeyFrame,
                        KeyFrameIdx = (int)index,
                        Data = frame.Data
                    }, session.Token).ConfigureAwait(false);

                    var wait = _frameInterval * (index + 1) - clock.Elapsed;
                    if (wait > TimeSpan.Zero)
                        await Task.Delay(wait, session.Token).ConfigureAwait(false);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sends as fast as the client takes it, waiting while paused. Forward plays every frame
        /// from the position on; backward plays the keyframes before it, newest first.
        /// </summary>
        private async Task PlayAsync(Session session, WireMessage request, CancellationToken token)
        {
            var position = request.Rewind || session.LastPosition == null ? request.Time : session.LastPosition.Value;
            var records = GetRecords();
            var times = request.Backward
                ? records.Reverse().SelectMany(r => BackwardTimes(r.Begin, r.End, position))
                : records.SelectMany(r => ForwardTimes(r.Begin, r.End, position));

            try
            {
                foreach (var (time, frameIndex, recordBegin) in times)
                {
                    await session.WaitWhilePausedAsync(token).ConfigureAwait(false);
                    var frame = _frames[frameIndex % _frames.Count];
                    foreach (var channelId in request.ChannelIds ?? Array.Empty<int>())
                    {
                        await session.Connection.SendAsync(new WireMessage
                        {
                            Type = "video", Seq = request.Seq, ChannelId = channelId, Time = time,
                            KeyFrame = frame.IsKeyFrame, KeyFrameIdx = frameIndex, Data = frame.Data
                        }, token).ConfigureAwait(false);

                        if (request.Audio)
                        {
                            await session.Connection.SendAsync(new WireMessage
                            {
                                Type = "audio", Seq = request.Seq, ChannelId = channelId, Time = time,
                                SampleRate = AudioSampleRate, KeyFrameIdx = frameIndex, Data = Tone(time - recordBegin)
                            }, token).ConfigureAwait(false);
                        }
                    }

                    session.LastPosition = time;
                }

                await session.Connection.SendAsync(new WireMessage { Type = "end", Seq = request.Seq }, token).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }

        private IEnumerable<(DateTime, int, DateTime)> ForwardTimes(DateTime begin, DateTime end, DateTime position)
        {
            var first = position <= begin ? 0 : (int)Math.Ceiling((position - begin) / _frameInterval);
            for (var index = first; begin + _frameInterval * index < end; index++)
                yield return (begin + _frameInterval * index, index, begin);
        }

        private IEnumerable<(DateTime, int, DateTime)> BackwardTimes(DateTime begin, DateTime end, DateTime position)
        {
            if (position <= begin)
                yield break;
            var last = (int)Math.Ceiling(((position < end ? position : end) - begin) / _frameInterval) - 1;
            for (var index = last; index >= 0; index--)
            {
                if (_frames[index % _frames.Count].IsKeyFrame)
                    yield return (begin + _frameInterval * index, index, begin);
            }
        }

        /// <summary>
        /// One frame's length of a sine tone, continuous across frames of a record.
        /// </summary>
        private byte[] Tone(TimeSpan offset)
        {
            var samples = (int)Math.Round(AudioSampleRate * _frameInterval.TotalSeconds);
            var firstSample = (long)Math.Round(offset.TotalSeconds * AudioSampleRate);
            var pcm = new byte[samples * 2];
            for (var i = 0; i < samples; i++)
            {
                var value = (short)(8000 * Math.Sin(2 * Math.PI * ToneFrequency * (firstSample + i) / AudioSampleRate));
                pcm[2 * i] = (byte)value;
                pcm[2 * i + 1] = (byte)(value >> 8);
            }

            return pcm;
        }

        private sealed class Session : IDisposable
        {
            private readonly CancellationTokenSource _lifetime;
            private readonly object _sync = new object();
            private CancellationTokenSource _playback;
            private TaskCompletionSource<bool> _resumed;

            public Session(WireConnection connection, CancellationTokenSource lifetime)
            {
                Connection = connection;
                _lifetime = lifetime;
            }

            public WireConnection Connection { get; }
            public CancellationToken Token => _lifetime.Token;
            public DateTime? LastPosition { get; set; }

            public void StartPlayback(Func<CancellationToken, Task> play)
            {
                lock (_sync)
                {
                    _playback?.Cancel();
                    _playback = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
                    var token = _playback.Token;
                    Task.Run(() => play(token));
                }
            }

            public void SetPaused(bool paused)
            {
                lock (_sync)
                {
                    if (paused && _resumed == null)
                        _resumed = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    if (!paused && _resumed != null)
                    {
                        _resumed.TrySetResult(true);
                        _resumed = null;
                    }
                }
            }

            public Task WaitWhilePausedAsync(CancellationToken token)
            {
                lock (_sync)
                {
                    return _resumed == null ? Task.CompletedTask : _resumed.Task.WaitAsync(token);
                }
            }

            public void Dispose()
            {
                _lifetime.Cancel();
            }
        }
    }
}
