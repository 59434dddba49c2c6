/*
 * Feeds video frames from a channel to a set of playlist providers and answers playlist, subtitle
 * and chunk requests from them. StartMuxing runs MuxAsync on the thread pool, and each
 * VideoMessage goes through the providers one after another. In archive mode, PaceAsync first
 * holds each frame back to playback speed. A factory delegate builds the provider set, which is
 * initialized with the muxer id and replaced wholesale by RefreshPlaylist. The set is swapped
 * under _sync but read without a lock.
 */
using Core;
using Core.Messages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Muxers.InMemoryHlsMuxer
{
    /// <summary>
    /// Reads channel messages on a background task and hands every video frame, in order, to its
    /// playlist providers. An archive muxer paces the frames by Speed.
    /// </summary>
    internal sealed class InMemoryHlsMuxer : IVideoMuxer
    {
        /// <summary>
        /// A longer jump between frames (a gap between records) is not waited for.
        /// </summary>
        private static readonly TimeSpan MaxPacedGap = TimeSpan.FromSeconds(1.5);
        private static readonly TimeSpan FirstChunkPollInterval = TimeSpan.FromMilliseconds(20);

        /// <summary>
        /// Called in the constructor and on every RefreshPlaylist. It must build new providers each
        /// time, since the replaced ones are disposed.
        /// </summary>
        private readonly Func<IReadOnlyDictionary<PlaylistType, PlaylistProvider>> _createProviders;
        private readonly Action<string> _onDisposed;
        private readonly bool _isArchive;
        private readonly object _sync = new object();
        private IReadOnlyDictionary<PlaylistType, PlaylistProvider> _providers;
        private string _id;
        private CancellationTokenSource _muxingTokenSource;
        /// <summary>
        /// Stays completed until the first StartMuxing, so awaiting Completed before muxing returns
        /// at once.
        /// </summary>
        private Task _completed = Task.CompletedTask;
        private volatile bool _isMuxing;
        private bool _isDisposed;

        /// <summary>
        /// Starts true so that the first paced frame only sets the anchor.
        /// </summary>
        private volatile bool _resetPacing = true;
        private DateTime _paceFrameTime;
        private DateTime _lastFrameTime;
        private readonly Stopwatch _paceClock = new Stopwatch();

        public InMemoryHlsMuxer(Func<IReadOnlyDictionary<PlaylistType, PlaylistProvider>> createProviders, bool isArchive, float speed, Action<string> onDisposed)
        {
            _createProviders = createProviders ?? throw new ArgumentNullException(nameof(createProviders));
            _isArchive = isArchive;
            _onDisposed = onDisposed;
            Speed = speed;
            _providers = _createProviders();
        }

        private float _speed;

        /// <summary>
        /// A new speed takes effect from the next frame, without catching up.
        /// </summary>
        public float Speed
        {
            get => _speed;
            set
            {
                _speed = value;
                _resetPacing = true;
            }
        }

        /// <summary>
        /// Replaced on each StartMuxing, so a task fetched earlier belongs to the previous run.
        /// </summary>
        public Task Completed => _completed;

        public void Initialize(string id)
        {
            _id = id;
            foreach (var provider in _providers.Values)
                provider.Initialize(id);
        }

        public void Continue()
        {
            // Only the pacing anchor is reset: the next frame is released at once and later frames
            // are timed from it, instead of rushing to make up the pause.
            _resetPacing = true;
        }

        public void StartMuxing(ChannelReader<ChannelMessage> videoSource)
        {
            if (videoSource == null) throw new ArgumentNullException(nameof(videoSource));

            lock (_sync)
            {
                // Cancelling the old source ends the previous run's loop, and the new run gets a
                // token of its own.
                _muxingTokenSource?.Cancel();
                _muxingTokenSource = new CancellationTokenSource();
                _resetPacing = true;
                // Set before the task starts, so a WaitFirstChunkAsync call right after
                // StartMuxing waits instead of returning at once.
                _isMuxing = true;
                var token = _muxingTokenSource.Token;
                _completed = Task.Run(() => MuxAsync(videoSource, token));
            }
        }

        public void StopMuxing()
        {
            lock (_sync)
            {
                _muxingTokenSource?.Cancel();
            }
        }

        /// <summary>
        /// New providers, with the same muxer id, so the playlists start anew.
        /// </summary>
        public void RefreshPlaylist()
        {
            // The new set is built and initialized outside the lock. The old set is disposed only
            // after the swap, so new frames and requests go to the new providers.
            var fresh = _createProviders();
            foreach (var provider in fresh.Values)
                provider.Initialize(_id);

            IReadOnlyDictionary<PlaylistType, PlaylistProvider> old;
            lock (_sync)
            {
                old = _providers;
                _providers = fresh;
            }

            foreach (var provider in old.Values)
                provider.Dispose();
        }

        public List<ISubtitle> GetSubtitles(PlaylistType playlistType)
        {
            return GetProvider(playlistType).GetSubtitles();
        }

        public IPlaylist GetPlaylist(PlaylistType playlistType)
        {
            return GetProvider(playlistType).GetPlaylist();
        }

        public IMediaChunk GetChunk(int index, PlaylistType playlistType)
        {
            return GetProvider(playlistType).GetChunk(index);
        }

        public async Task WaitFirstChunkAsync(PlaylistType playlistType, CancellationToken cancellationToken)
        {
            // Ends when the provider has enough chunks or when muxing has stopped, so a finished
            // or never-started source doesn't wait forever. Cancellation throws from Task.Delay.
            while (_isMuxing && !GetProvider(playlistType).HasEnoughChunks)
            {
                await Task.Delay(FirstChunkPollInterval, cancellationToken).ConfigureAwait(false);
            }
        }

        public void Dispose()
        {
            lock (_sync)
            {
                // A second Dispose does nothing, so providers are not disposed twice and the
                // callback runs once.
                if (_isDisposed)
                    return;
                _isDisposed = true;
                _muxingTokenSource?.Cancel();
            }

            foreach (var provider in _providers.Values)
                provider.Dispose();
            _onDisposed?.Invoke(_id);
        }

        /// <summary>
        /// An archive muxer answers every type with its one provider.
        /// </summary>
        private PlaylistProvider GetProvider(PlaylistType playlistType)
        {
            var providers = _providers;
            // A live muxer asked for a type it lacks also falls back to the first provider.
            if (_isArchive || !providers.TryGetValue(playlistType, out var provider))
                return providers.Values.First();
            return provider;
        }

        private async Task MuxAsync(ChannelReader<ChannelMessage> videoSource, CancellationToken token)
        {
            try
            {
                // Returns false once the channel is completed and drained, which ends the loop
                // normally. Cancellation throws and is caught below.
                while (await videoSource.WaitToReadAsync(token).ConfigureAwait(false))
                {
                    while (!token.IsCancellationRequested && videoSource.TryRead(out var message))
                    {
                        if (!(message is VideoMessage frame))
                            continue;

                        if (_isArchive)
                            await PaceAsync(frame.Timestamp, token).ConfigureAwait(false);

                        // Each provider gets the frame in turn and is awaited, so frames reach
                        // every provider in order. _providers is read for each frame, so a refresh
                        // applies from the next frame.
                        foreach (var provider in _providers.Values)
                            await provider.AddFrameAsync(frame, token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (ChannelClosedException)
            {
            }
            finally
            {
                _isMuxing = false;
            }
        }

        /// <summary>
        /// Hands frames on at their recorded spacing divided by Speed, measured from an anchor
        /// that is set again after a pause, a speed change or a gap, so nothing is caught up.
        /// </summary>
        private async Task PaceAsync(DateTime frameTime, CancellationToken token)
        {
            var speed = _speed > 0 ? _speed : 1f;
            // Duration makes a backward jump count as a gap too. With the 1.5 s limit, a frame 2 s
            // before or after the previous one re-anchors and passes without delay.
            if (_resetPacing || (frameTime - _lastFrameTime).Duration() > MaxPacedGap)
            {
                _resetPacing = false;
                _paceFrameTime = frameTime;
                _lastFrameTime = frameTime;
                _paceClock.Restart();
                return;
            }

            _lastFrameTime = frameTime;
            // The due time is the frame's distance from the anchor divided by speed. With the
            // anchor frame at 0 s, this frame at 1 s and speed 2, the due time is 0.5 s; if the
            // clock shows 0.3 s, the frame waits 0.2 s.
            var due = TimeSpan.FromTicks((long)((frameTime - _paceFrameTime).Duration().Ticks / speed));
            var wait = due - _paceClock.Elapsed;
            // A late frame goes on at once. Because every due time counts from the anchor, delays
            // don't add up from frame to frame.
            if (wait > TimeSpan.Zero)
                await Task.Delay(wait, token).ConfigureAwait(false);
        }
    }
}
