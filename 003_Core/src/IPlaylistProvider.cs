/*
 * Builds a playlist from frames pushed in through AddFrameAsync, and exposes the playlist, its
 * chunks by index and its subtitles; HasEnoughChunks reports whether it is ready.
 */
using Core.Messages;

using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Core
{
    public interface IPlaylistProvider : IDisposable
    {
        bool HasEnoughChunks { get; }

        Task AddFrameAsync(VideoMessage frame, CancellationToken cancellationToken);

        void Initialize(string muxerID);

        IPlaylist GetPlaylist();

        IMediaChunk GetChunk(int index);

        List<ISubtitle> GetSubtitles();
    }
}
