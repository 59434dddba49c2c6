/*
 * Turns a stream of channel messages into playlists and media chunks for each PlaylistType.
 * StartMuxing attaches the frame reader, StopMuxing ends muxing, and the Completed task finishes
 * once muxing is over. WaitFirstChunkAsync lets a caller wait until a playlist has something to
 * serve.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

using Common.Annotations;
using Core.Messages;

namespace Core
{
    // All methods of muxer must be thread-safe
    public interface IVideoMuxer : IDisposable
    {
        float Speed { get; set; }

        void Continue();

        // All methods must be thread-safe
        void StartMuxing([NotNull]ChannelReader<ChannelMessage> videoSource);

        void RefreshPlaylist();

        List<ISubtitle> GetSubtitles(PlaylistType playlistType);

        [NotNull]
        IPlaylist GetPlaylist(PlaylistType playlistType);

        [CanBeNull]
        IMediaChunk GetChunk(int index, PlaylistType playlistType);

        void StopMuxing();

        [NotNull]
        Task WaitFirstChunkAsync(PlaylistType playlistType, CancellationToken cancellationToken);

        Task Completed { get; }
    }
}
