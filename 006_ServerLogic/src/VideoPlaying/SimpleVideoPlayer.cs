/*
 * Connects a live video source to a muxer: initialization starts muxing the source's stream and
 * waits for the first chunk, after which playlists and subtitles are read from the muxer. The
 * player owns both objects and disposes them together.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common.Annotations;
using Core;

namespace ServerLogic.VideoPlaying
{
    internal class SimpleVideoPlayer : IRealtimeVideoPlayer
    {
        // Плеер связывает IVideoMuxer и источник видеопотока
        
        [NotNull]
        private IVideoMuxer Muxer { get; }
        
        [NotNull]
        private IRawVideoSource RawVideoSource { get; }
        
        public IChannel Channel => RawVideoSource.Channel;


        public SimpleVideoPlayer([NotNull] IVideoMuxer muxer, [NotNull] IRawVideoSource rawVideoSource)
        {
            Muxer = muxer ?? throw new ArgumentNullException(nameof(muxer));
            RawVideoSource = rawVideoSource ?? throw new ArgumentNullException(nameof(rawVideoSource));
        }

        public async Task InitializeAsync(PlaylistType playlistType, CancellationToken cancellationToken)
        {
            Muxer.StartMuxing(RawVideoSource.VideoStream);
            await Muxer.WaitFirstChunkAsync(playlistType, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// VideoPlayerService uses this to reuse players. It matches when server owner and channel
        /// ID are equal and the substream flag agrees, so one channel can have a main-stream player
        /// and a substream player at the same time.
        /// </summary>
        public bool ChannelMatch(IChannel channel, bool substream)
        {
            return channel.ServerOwner == RawVideoSource.Channel.ServerOwner 
                && channel.ChannelID == RawVideoSource.Channel.ChannelID
                && substream == RawVideoSource.IsSubstream;
        }

        public IPlaylist GetPlaylist(PlaylistType playlistType)
        {
            return Muxer.GetPlaylist(playlistType);
        }
        
        public IReadOnlyList<ISubtitle> GetSubtitles(PlaylistType playlistType)
        {
            return Muxer.GetSubtitles(playlistType);
        }

        /// <summary>
        /// Muxing is stopped before the muxer is disposed, and the source is disposed last.
        /// </summary>
        public void Dispose()
        {
            Muxer.StopMuxing();
            
            Muxer.Dispose();
            RawVideoSource.Dispose();
        }
    }
}
