/*
 * Builds a playlist from keyframes alone: non-key frames are dropped and each keyframe goes into
 * the shared buffer. Once the buffer's duration leaves no room for another block of the last
 * measured size, the buffer is cut into a chunk and reset. Readiness waits for MaxChunksCount
 * chunks, and chunk names carry onlyKeyframes=true.
 */
using Core.Common;
using Core.Messages;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Muxers.InMemoryHlsMuxer
{
    class KeyFramePlaylist : PlaylistProvider
    {
        /// <summary>
        /// True once CurrentIndex reaches MaxChunksCount; with 5, after the fifth chunk.
        /// </summary>
        public override bool HasEnoughChunks => CurrentIndex > MaxChunksCount - 1;
        public override bool HasEnoughBlocks => (_messageBuffer.Duration > MaxChunkDuration - _singleBlockDuration);

        public KeyFramePlaylist(int maxChunksCount, TimeSpan maxChunkDuration, string muxerId = "unset")
            : base(maxChunksCount, maxChunkDuration, muxerId)
        {

        }

        public override async Task AddFrameAsync(VideoMessage frame, CancellationToken cancellationToken)
        {
            //Skip writing frames till one keyframe won't be read 
            if (!frame.IsKeyFrame && _blockCounter == 0)
            {
                return;
            }

            if (frame.IsKeyFrame)
            {
                _messageBuffer.AddFrame(frame);
                // Measured after this keyframe is added, so it is the growth this one frame
                // caused; example: 0.40 s now over 0.32 s before gives 0.08 s.
                _singleBlockDuration = _messageBuffer.Duration - _previousBufferDuration;
                _previousBufferDuration = _messageBuffer.Duration;
                if (HasEnoughBlocks)
                {
                    await WaitToWriteAsync(frame, cancellationToken);
                    CreateChunk();
                    ResetBuffer();
                }

                _blockCounter++;
            }
        }

        protected override string GetChunkNameFromIndex(int chunkIndex)
        {
            return $"chunk?muxer={_muxerID}&id={chunkIndex}&onlyKeyframes=true";
        }
    }
}
