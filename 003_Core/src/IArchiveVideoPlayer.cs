/*
 * Player over recorded video for one channel. Seek, speed and direction changes go through
 * SetParameters, and play or pause goes through SetPlayPause; segments are fetched by chunk id.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

using Common.Annotations;

namespace Core
{
    public interface IArchiveVideoPlayer : IVideoPlayer
    {
        string PlayerId { get; }

        int Direction { get; set; }

        double Speed { get; set; }

        bool HasRecords { get; }

        bool ChannelMatch([NotNull] IChannel channel);

        Task<IReadOnlyList<DateTime>> GetAvailableDates();

        Task SetParameters(ArchivePlayerParameters parameters, CancellationToken cancellationToken);

        void SetPlayPause(bool isPlayRequseted);

        IMediaChunk GetChunk(int chunkId);
    }
}
