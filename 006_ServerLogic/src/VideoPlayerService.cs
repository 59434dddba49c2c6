/*
 * Hands out video players for channels and tears them down again. Live players are shared: a
 * request for a channel and substream flag reuses a matching player or creates one. Every archive
 * request creates a new player with its own ID. A per-channel semaphore lets one request per
 * channel create at a time, while a separate lock guards the player list. Each new player is
 * registered with the lifetime service, and both the service's expiry event and the channel's
 * disconnect event lead to DestroyIfExists, which removes, forgets and disposes the player.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common;
using Common.Annotations;
using Core;
using Core.Logging;
using Core.Services;
using NetVideoServer;

namespace ServerLogic
{
    internal class VideoPlayerService : IVideoPlayersService
    {
        // Сервис отвечает за то, чтобы гарантировать что для каждого канала создастся только один раз 

        private bool _isDisposed;
        /// <summary>
        /// One semaphore per channel, created on first use with a count of 1. Requests for the same
        /// channel therefore run one after another while other channels proceed; the key relies on
        /// the channel's own equality.
        /// </summary>
        private readonly ConcurrentDictionary<IChannel, SemaphoreSlim> _waitHandles = new ConcurrentDictionary<IChannel, SemaphoreSlim>();

        /// <summary>
        /// Holds live and archive players alike; every read or change takes _videoPlayersLocker.
        /// </summary>
        private readonly IList<IVideoPlayer> _videoPlayers = new List<IVideoPlayer>();
        private readonly IList<IArchiveVideoPlayer> _archivePlayers = new List<IArchiveVideoPlayer>();
        private readonly object _videoPlayersLocker = new object();

        
        private IVideoPlayersFactory VideoPlayersFactory { get; }
        private IVideoPlayersLifeTimesService LifeTimesService { get; }


        public VideoPlayerService([NotNull] IVideoPlayersFactory videoPlayersFactory, [NotNull] IVideoPlayersLifeTimesService lifeTimesService)
        {
            VideoPlayersFactory = videoPlayersFactory ?? throw new ArgumentNullException(nameof(videoPlayersFactory));
            LifeTimesService = lifeTimesService ?? throw new ArgumentNullException(nameof(lifeTimesService));
            
            LifeTimesService.PlayerLifeTimeExpired += LifeTimesServiceOnPlayerLifeTimeExpired;
        }

        public async Task<IVideoPlayer> GetOrCreatePlayerAsync(IChannel channel, bool substream, PlaylistType playlistType, CancellationToken cancellationToken)
        {
            if (channel == null)
                throw new ArgumentNullException(nameof(channel));
            if (_isDisposed)
                throw new ObjectDisposedException("VideoPlayerService");

            // The wait comes before the lookup, so two concurrent requests for the same channel
            // cannot both find no player and both create one; the second finds the player the
            // first added. A cancelled wait throws before the try, so the finally does not release
            // a semaphore it never took.
            var waitHandle = _waitHandles.GetOrAdd(channel, x => new SemaphoreSlim(1, 1));
            await waitHandle.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                IVideoPlayer player;

                lock (_videoPlayersLocker)
                    player = _videoPlayers.OfType<IRealtimeVideoPlayer>().FirstOrDefault(x => x.ChannelMatch(channel, substream));

                if (player == null)
                {
                    player = await CreateVideoPlayerAsync(channel, substream, playlistType, cancellationToken).ConfigureAwait(false);
                    lock (_videoPlayersLocker)
                    {
                        _videoPlayers.Add(player);
                        var count = _videoPlayers.Count;
                    }
                    
                    // Registering starts the new player's idle stopwatch; a reused player has its
                    // stopwatch restarted through KeepAlive instead.
                    LifeTimesService.CreateLifeTime(player);
                }
                else
                {
                    KeepAlive(player);
                }

                return player;
            }
            finally
            {
                waitHandle.Release();
            }
        }
        
        public async Task<IArchiveVideoPlayer> GetOrCreateArchivePlayerAsync([NotNull] IChannel channel, ArchivePlayerParameters parameters, CancellationToken cancellationToken)
        {
            if (channel == null)
                throw new ArgumentNullException(nameof(channel));
            if (_isDisposed)
                throw new ObjectDisposedException("VideoPlayerService");

            var waitHandle = _waitHandles.GetOrAdd(channel, x => new SemaphoreSlim(1, 1));
            await waitHandle.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                // Archive players are never shared, so this always creates one, even when the
                // channel already has an archive player. The semaphore still orders it against
                // live-player creation on that channel.
                var player = await CreateArchivePlayerAsync(channel, parameters, cancellationToken).ConfigureAwait(false);
                lock (_videoPlayersLocker)
                {
                    _videoPlayers.Add(player);
                    var count = _videoPlayers.Count;
                }

                LifeTimesService.CreateLifeTime(player);

                return player;
            }
            finally
            {
                waitHandle.Release();
            }
        }
        
        /// <summary>
        /// Restarts the player's idle stopwatch; a player not kept alive within the lifetime
        /// service's limit is destroyed when that service raises its expiry event.
        /// </summary>
        public void KeepAlive(IVideoPlayer player)
        {
            LifeTimesService.ResetLifeTime(player);
        }

        /// <summary>
        /// Lookup only: unlike GetArchivePlayerById, a hit here does not restart the player's
        /// lifetime, and a miss gives null.
        /// </summary>
        public IVideoPlayer GetPlayerByChannel(IChannel channel, bool substream)
        {
            IVideoPlayer player;
            lock (_videoPlayersLocker)
                player = _videoPlayers.OfType<IRealtimeVideoPlayer>().FirstOrDefault(x => x.ChannelMatch(channel, substream));
            
            return player;
        }
        
        public IArchiveVideoPlayer GetArchivePlayerById(string playerId)
        {
            lock (_videoPlayersLocker)
            {
                var player = _videoPlayers.OfType<IArchiveVideoPlayer>().FirstOrDefault(x => x.PlayerId == playerId);
                
                if (player != null)
                    KeepAlive(player);
                
                return player;
            }
        }

        /// <summary>
        /// Detaches one disconnect handler from the player's channel. Under the lock it removes the
        /// player from the list and the lifetime service so lookups no longer find it, then
        /// disposes it outside the lock. A player that is not listed leaves the list unchanged but
        /// is still disposed.
        /// </summary>
        public void DestroyIfExists([NotNull] IVideoPlayer player)
        {
            if (player == null)
                throw new ArgumentNullException(nameof(player));

            player.Channel.ChannelDisconnected -= OnChannelDisconnected;

            lock (_videoPlayersLocker)
            {
                _videoPlayers.Remove(player);
                LifeTimesService.Forget(player);
            }
            
            player.Dispose();
            GC.Collect();
        }

        /// <summary>
        /// Repeat calls return early. The flag is set first, so the creation methods throw and the
        /// expiry handler does nothing from then on; the semaphores and then all players are
        /// disposed.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;

            LifeTimesService.PlayerLifeTimeExpired -= LifeTimesServiceOnPlayerLifeTimeExpired;
            
            DeleteWaitHandles();
            DeletePlayers();
        }

        private void DeleteWaitHandles()
        {
            var waitHandles = _waitHandles.Values.ToArray();
            _waitHandles.Clear();
            foreach (var waitHandle in waitHandles)
            {
                try
                {
                    waitHandle.Dispose();
                }
                catch (Exception ex)
                {
                    Logger.Log(ex, "Error while destroy channel waithandle", Microsoft.Extensions.Logging.LogLevel.Critical);
                }
            }
        }
        
        /// <summary>
        /// Copies and clears the list under the lock, then disposes the players with the lock
        /// released.
        /// </summary>
        private void DeletePlayers()
        {
            IReadOnlyList<IVideoPlayer> players;

            lock (_videoPlayersLocker)
            {
                players = _videoPlayers.ToArray();
                _videoPlayers.Clear();
            }

            foreach (var player in players)
            {
                player.Channel.ChannelDisconnected -= OnChannelDisconnected;
                player.Dispose();
            }

            GC.Collect();
        }

        /// <summary>
        /// Ignored after Dispose; otherwise the expired player is removed and disposed.
        /// </summary>
        private void LifeTimesServiceOnPlayerLifeTimeExpired(object sender, IVideoPlayer player)
        {
            if (_isDisposed)
                return;

            DestroyIfExists(player);
        }
        
        private async Task<IVideoPlayer> CreateVideoPlayerAsync([NotNull] IChannel channel, bool substream, PlaylistType playlistType, CancellationToken cancellationToken)
        {
            if (channel == null)
                throw new ArgumentNullException(nameof(channel));

            // A disabled channel fails with ChannelDisabledException before any handler is
            // attached or any source is opened.
            if (!channel.IsEnabled)
                throw new ChannelDisabledException();

            // The handler is attached once per created player, and DestroyIfExists detaches one
            // per destroyed player.
            channel.ChannelDisconnected += OnChannelDisconnected;

            // substream true takes the channel's second video source, false its first.
            var rawVideoSource = substream
                ? await channel.GetVideoSource2Async(cancellationToken).ConfigureAwait(false)
              : await channel.GetVideoSource1Async(cancellationToken).ConfigureAwait(false);

            var player = await VideoPlayersFactory.CreateVideoPlayerAsync(rawVideoSource, playlistType, cancellationToken).ConfigureAwait(false);
            return player;
        }

        private async Task<IArchiveVideoPlayer> CreateArchivePlayerAsync([NotNull] IChannel channel, ArchivePlayerParameters parameters, CancellationToken cancellationToken)
        {
            if (channel == null)
                throw new ArgumentNullException(nameof(channel));
            
            if (!channel.IsEnabled)
                throw new ChannelDisabledException();

            channel.ChannelDisconnected += OnChannelDisconnected;

            var archiveVideoSource = await channel.GetArchiveVideoSource(cancellationToken).ConfigureAwait(false);
            // The archive source is started at the requested position before the factory builds
            // the player around it.
            await archiveVideoSource.StartSource(parameters.Position).ConfigureAwait(false);

            // Unset parameters fall back to speed 1, direction 0 and playing, so an empty
            // parameters object yields a playing player at speed 1.
            var speed = parameters.Speed ?? 1d;
            var player = await VideoPlayersFactory.CreateArchivePlayerAsync(archiveVideoSource, speed, cancellationToken);
            player.Direction = parameters.Direction ?? 0;

            player.Speed = speed;
            var isPlaying = parameters.IsPlaying ?? true;
            player.SetPlayPause(isPlaying);
            
            return player;
        }
        
        private void OnChannelDisconnected(object sender, EventArgs E)
        {
            var channel = (IChannel) sender;
            channel.ChannelDisconnected -= OnChannelDisconnected;

            lock (_videoPlayersLocker)
            {
                // Players are matched by the channel's MarkerHash rather than by reference. The
                // matches are copied to a list because DestroyIfExists removes from _videoPlayers,
                // and it can take the same lock again because Monitor locks are reentrant.
                var playersList = _videoPlayers.Where(x => x.Channel.MarkerHash == channel.MarkerHash).ToList();

                foreach (var player in playersList)
                {
                    // Only live players are destroyed; archive players on the disconnected channel
                    // are left to their lifetime.
                    if (!(player is IArchiveVideoPlayer))
                        DestroyIfExists(player);
                }
            }
        }
    }
}
