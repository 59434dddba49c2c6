/*
 * Builds live and archive players. Each method gets a muxer from the muxer factory, wraps it
 * together with the video source in a player, and awaits the player's initialization, which starts
 * muxing and waits for the first chunk. On success the returned player owns the muxer and the
 * source. On any failure the partly built objects are disposed and the exception is rethrown.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Annotations;
using Core;
using Core.Services;

namespace ServerLogic
{
    internal class VideoPlayersFactory : IVideoPlayersFactory
    {
        [NotNull]
        private IVideoMuxersFactory VideoMuxersFactory { get; }

        
        public VideoPlayersFactory([NotNull] IVideoMuxersFactory videoMuxersFactory)
        {
            VideoMuxersFactory = videoMuxersFactory ?? throw new ArgumentNullException(nameof(videoMuxersFactory));
        }
        
        /// <summary>
        /// If initialization fails, the player's Dispose stops and disposes the muxer and disposes
        /// the source, and then the outer catch also disposes the muxer before rethrowing. If the
        /// constructor throws, only the muxer is disposed.
        /// </summary>
        public async Task<IVideoPlayer> CreateVideoPlayerAsync(IRawVideoSource videoSource, PlaylistType playlistType, CancellationToken cancellationToken)
        {
            var muxer = await VideoMuxersFactory.CreateAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                var player = new VideoPlaying.SimpleVideoPlayer(muxer, videoSource);
                try
                {
                    await player.InitializeAsync(playlistType, cancellationToken).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    player.Dispose();
                    throw;
                }

                return player;
            }
            catch (Exception)
            {
                muxer.Dispose();
                throw;
            }
        }

        /// <summary>
        /// The speed is given to the muxer factory at creation. The player's constructor throws for
        /// any source that is not a NetVideoServer archive source, and in that case only the muxer
        /// is released.
        /// </summary>
        public async Task<IArchiveVideoPlayer> CreateArchivePlayerAsync(IArchiveVideoSource rawVideoSource, double speed, CancellationToken cancellationToken)
        {
            var muxer = await VideoMuxersFactory.CreateArchiveAsync(speed, cancellationToken).ConfigureAwait(false);
             try
             {
                 var player = new VideoPlaying.ArchiveVideoPlayer(muxer, rawVideoSource);
                 try
                 {
                    await player.InitializeAsync(cancellationToken).ConfigureAwait(false);
                 }
                 catch (Exception)
                 {
                     player.Dispose();
                     throw;
                 }

                 return player;
             }
             catch (Exception)
             {
                 muxer.Dispose();
                 throw;
             }
        }
    }
}
