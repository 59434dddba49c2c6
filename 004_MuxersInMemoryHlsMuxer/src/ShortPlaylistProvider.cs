/*
 * Two chunking policies on PlaylistProvider: one cuts a chunk at every keyframe, the other packs
 * blocks until the buffer nears MaxChunkDuration.
 */
using Core.Common;
using Core.Messages;
using System;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;

namespace Muxers.InMemoryHlsMuxer
{
    class ShortPlaylistProvider : PlaylistProvider
    {
        public ShortPlaylistProvider(int maxChunksCount, TimeSpan maxChunkDuration, string muxerId = "unset")
            : base(maxChunksCount, maxChunkDuration, muxerId)
        {
        }

        /// <summary>
        /// True at the second keyframe, since the first raised _blockCounter to 1; each chunk holds
        /// one keyframe-to-keyframe block.
        /// </summary>
        public override bool HasEnoughBlocks => _blockCounter == 1;
    }


    class LongPlaylistProvider : PlaylistProvider
    {
        public override bool HasEnoughChunks => CurrentIndex > MaxChunksCount - 1;
        /// <summary>
        /// Example: limit 6 s, last block 2 s, buffer 4.2 s gives 4.2 &gt; 4, so it cuts.
        /// </summary>
        public override bool HasEnoughBlocks => _messageBuffer.Duration > MaxChunkDuration - _singleBlockDuration;


        public LongPlaylistProvider(int maxChunksCount, TimeSpan maxChunkDuration, string muxerId = "unset")
            : base(maxChunksCount, maxChunkDuration, muxerId)
        {

        }
    }
}
