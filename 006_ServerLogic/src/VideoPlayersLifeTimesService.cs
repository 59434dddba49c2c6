/*
 * Tracks how long each video player has gone without being kept alive and reports players that
 * have been idle too long. Each player has a stopwatch that CreateLifeTime starts or restarts. A
 * timer checks all of them every five seconds and raises PlayerLifeTimeExpired for each one over
 * thirty seconds. Entries are removed only through Forget, so a player keeps being reported on
 * every tick until a subscriber forgets it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Core;
using Core.Services;

namespace ServerLogic
{
    internal class VideoPlayersLifeTimesService : IVideoPlayersLifeTimesService
    {
        private static readonly TimeSpan ViewerLifetime = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan LifetimeTick = TimeSpan.FromSeconds(5);

        public event EventHandler<IVideoPlayer> PlayerLifeTimeExpired;
        
        
        private readonly ConcurrentDictionary<IVideoPlayer, Stopwatch> _lifeTimes = new ConcurrentDictionary<IVideoPlayer, Stopwatch>();

        private readonly Timer _lifeTimeTicksTimer;
        
        
        public VideoPlayersLifeTimesService()
        {
            _lifeTimeTicksTimer = new Timer(LifeTimeTick, null, LifetimeTick, LifetimeTick);
        }

        public void CreateLifeTime(IVideoPlayer player)
        {
            // Adds a new running stopwatch or restarts the existing one, so ResetLifeTime and
            // CreateLifeTime behave the same.
            _lifeTimes.AddOrUpdate(player, 
                                  x => Stopwatch.StartNew(), 
                                 (x, sw) =>
                                    {
                                         sw.Restart();
                                         return sw;
                                    });
        }

        public void ResetLifeTime(IVideoPlayer player)
        {
            CreateLifeTime(player);
        }

        public void Forget(IVideoPlayer player)
        {
            _lifeTimes.TryRemove(player, out _);
        }

        private void LifeTimeTick(object state)
        {
            var expired = new List<IVideoPlayer>();
            foreach (var pair in _lifeTimes)
            {
                var player = pair.Key;
                var lifetime = pair.Value;

                // The comparison is strict and ticks are five seconds apart. A player reset just
                // before a tick is reported about 30 seconds later; one reset just after a tick is
                // reported about 35 seconds later.
                if (lifetime.Elapsed > ViewerLifetime)
                    expired.Add(player);
            }

            foreach (var player in expired)
            {
                PlayerLifeTimeExpired?.Invoke(this, player);
            }
        }

        public void Dispose()
        {
            _lifeTimeTicksTimer.Dispose();
            _lifeTimes.Clear();
        }
    }
}
