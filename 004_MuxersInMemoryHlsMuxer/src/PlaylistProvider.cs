/*
 * Turns a stream of video frames into an in-memory HLS playlist of MPEG-TS chunks plus per-second
 * timestamp captions. AddFrameAsync groups frames into blocks that start at keyframes. When the
 * subclass's HasEnoughBlocks reports a full buffer, it awaits WaitToWriteAsync, CreateChunk muxes
 * the buffered frames and stores the result in the playlist, chunk store and caption list under
 * CurrentIndex, and ResetBuffer starts a fresh buffer. MuxerTime and PreviousFrameTimestamp carry
 * one continuous clock across chunks, and Initialize resets that clock.
 */
using Core;
using Core.Common;
using Core.Messages;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using System.Threading;
using NetVideo.Codec.Muxing;

namespace Muxers.InMemoryHlsMuxer
{
    abstract class PlaylistProvider : IPlaylistProvider, IDisposable
    {
        #region Fields

        private M3U8File _m3U8File;
        private ChunksCollection _chunksCollection;
        private SubtitlesCollection _subtitles;
        protected string _muxerID = "unset";
        private bool _isDisposed = false;

        #endregion
        #region Properties
        public abstract bool HasEnoughBlocks { get; }
        public int MaxChunksCount { get; }
        public TimeSpan MaxChunkDuration { get; }
        /// <summary>
        /// Default readiness: true once two chunks exist.
        /// </summary>
        public virtual bool HasEnoughChunks => CurrentIndex > 1;

        #region Convenient stuff:

        public int CurrentChunksCount => _m3U8File.CurrentChunksCount;

        /// <summary>
        /// Index given to the next chunk; it names the chunk, keys it in the chunk store and tags
        /// its captions, and only rises.
        /// </summary>
        public int CurrentIndex { get; private set; }

        //Timing
        protected TimeSpan MuxerTime { get; set; } = TimeSpan.Zero;
        /// <summary>
        /// Wall-clock time of the last frame fed to the clock; null until the first frame, so that
        /// frame starts at the current MuxerTime without a jump.
        /// </summary>
        protected DateTime? PreviousFrameTimestamp { get; set; } = null;

        //Block
        protected int _blockCounter = 0;
        /// <summary>
        /// Frames of the chunk being built; ResetBuffer replaces it with a new instance rather than
        /// clearing it.
        /// </summary>
        protected VideoBlock _messageBuffer = new VideoBlock();
        protected TimeSpan _singleBlockDuration = TimeSpan.Zero;
        protected TimeSpan _previousBufferDuration = TimeSpan.Zero;
        #endregion

        #endregion

        public PlaylistProvider(int maxChunksCount, TimeSpan maxChunkDuration, string muxerId = "unset")
        {
            MaxChunksCount = maxChunksCount;
            MaxChunkDuration = maxChunkDuration;
            _muxerID = muxerId;
            InitializeContainerFiles();
        }

        #region Methods:

        /// <summary>
        /// Frames before the first keyframe after a reset are dropped, so every chunk begins with a
        /// keyframe. A keyframe closes the block before it: the buffer is checked and possibly
        /// flushed before the keyframe is added.
        /// </summary>
        public virtual async Task AddFrameAsync(VideoMessage frame, CancellationToken cancellationToken)
        {
            //Skip writing frames till one keyframe won't be read
            if (!frame.IsKeyFrame && _blockCounter == 0)
            {
                return;
            }

            if (frame.IsKeyFrame)
            {
                // Holds the duration added by the block that just ended. Example: a buffer of 2.0
                // s over a previous 1.2 s gives 0.8 s. ResetBuffer sets both back to zero, so
                // after a flush it measures from an empty buffer.
                _singleBlockDuration = _messageBuffer.Duration - _previousBufferDuration;
                _previousBufferDuration = _messageBuffer.Duration;
                // If WaitToWriteAsync throws, no chunk is created and the buffer is kept as it is.
                if (HasEnoughBlocks)
                {
                    ///Waiting for clients to read data
                    await WaitToWriteAsync(frame, cancellationToken);

                    CreateChunk();
                    // Must follow CreateChunk, which reads _messageBuffer; it also zeroes
                    // _blockCounter, which the increment below sets to 1 for the block this
                    // keyframe opens.
                    ResetBuffer();
                }

                _blockCounter++;
            }

            // Added after any flush, so a keyframe always lands in the new buffer.
            _messageBuffer.AddFrame(frame);

        }

        /// <summary>
        /// Back-pressure hook for subclasses; the base returns at once.
        /// </summary>
        protected virtual Task WaitToWriteAsync(ChannelMessage message, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        protected void ResetBuffer()
        {
            _singleBlockDuration = TimeSpan.Zero;
            _previousBufferDuration = TimeSpan.Zero;
            _messageBuffer = new VideoBlock();
            _blockCounter = 0;
        }

        protected void CreateChunk()
        {
            if (_isDisposed)
            {
                return;
            }

            var previousMuxerTime = MuxerTime;
            IMediaChunk newChunk;
            // If the first buffered frame lies more than 2.5 times the buffer duration after the
            // last timed frame, the clock is rebased. Example: buffer 2 s gives a 5 s threshold; a
            // 7 s pause triggers it, a 3 s one doesn't.
            if (PreviousFrameTimestamp != null && (_messageBuffer.Frames[0].Timestamp - PreviousFrameTimestamp) > TimeSpanExtensions.Scale(_messageBuffer.Duration, 2.5))
            {
                HandleFrameGap(_messageBuffer);
            }

            // CalculateMuxerTime advances MuxerTime as a side effect, so frames must be pushed in
            // buffer order.
            using (var muxerChunk = new MuxerChunk(MuxerType.TS))
            {
                muxerChunk.Initialize(_messageBuffer.CodecType);
                foreach (var frame in _messageBuffer.Frames)
                {
                    var time = CalculateMuxerTime(frame.Timestamp);
                    muxerChunk.PushData(frame.Data, time, frame.IsKeyFrame);
                }

                muxerChunk.CloseChunk();
                newChunk = new MpegTsChunk(muxerChunk);
            }

            // Chunk length is how far the clock moved while muxing; example: 10.00 s before and
            // 12.00 s after gives 2.00 s.
            var duration = MuxerTime - previousMuxerTime;
            // The name, the captions and the stored chunk all use the same CurrentIndex, which is
            // raised only after all three.
            var newChunkName = GetChunkNameFromIndex(CurrentIndex);
            _subtitles.PushBlock(CurrentIndex, _messageBuffer, MuxerTime, duration);
            _m3U8File.AddChunk(newChunkName, duration.TotalSeconds);
            _chunksCollection.AddChunk(newChunk, CurrentIndex);
            this.CurrentIndex++;
        }

        /// <summary>
        /// Sets PreviousFrameTimestamp one frame interval before the block's first frame, so after
        /// a pause the clock moves by that interval instead of by the pause. Example: frames at
        /// 10.00 s and 10.04 s give 9.96 s, so the first frame adds 0.04 s. A single-frame block
        /// uses its own timestamp, which adds nothing.
        /// </summary>
        protected virtual void HandleFrameGap(VideoBlock block)
        {
            if (block.Frames.Count > 1)
            {
                this.PreviousFrameTimestamp = block.Frames[0].Timestamp.Add(-(block.Frames[1].Timestamp - block.Frames[0].Timestamp));
            }
            else
            {
                this.PreviousFrameTimestamp = block.Frames[0].Timestamp;
            }
        }

        /// <summary>
        /// Advances MuxerTime by the wall-clock step since the previous frame and returns it. A
        /// timestamp not after the previous one is moved to 10 ms past it, so the clock keeps
        /// rising; example: previous 5.000 s and frame 4.990 s becomes 5.010 s, adding 10 ms.
        /// </summary>
        protected virtual TimeSpan CalculateMuxerTime(DateTime frameTimestamp)
        {
            if (PreviousFrameTimestamp is null)
            {
                PreviousFrameTimestamp = frameTimestamp;

            }
            else
            {
                if (frameTimestamp <= PreviousFrameTimestamp.Value)
                {
                    frameTimestamp = PreviousFrameTimestamp.Value.AddMilliseconds(10);
                }

                var frameTimeDelta = frameTimestamp - PreviousFrameTimestamp.Value;
                PreviousFrameTimestamp = frameTimestamp;
                MuxerTime += frameTimeDelta;
            }

            return MuxerTime;

        }

        #endregion

        #region API

        public IPlaylist GetPlaylist()
        {
            return new M3U8Playlist(_m3U8File.GetContent(), "application/vnd.apple.mpegurl");
        }

        public IMediaChunk GetChunk(int index)
        {
            return _chunksCollection.GetChunk(index);
        }

        public List<ISubtitle> GetSubtitles()
        {
            return _subtitles.GetSubtitles();
        }

        /// <summary>
        /// Resets the id, playlist header and clock; CurrentIndex and the stored chunks and
        /// captions are left as they are.
        /// </summary>
        public void Initialize(string id)
        {
            _muxerID = id;
            _m3U8File.Initialize(new M3U8FileHeader() { TargetDuration = MaxChunkDuration });
            MuxerTime = TimeSpan.Zero;
            PreviousFrameTimestamp = null;
        }

        #endregion

        #region Private:

        /// <summary>
        /// Store sizes follow MaxChunksCount: with 5, the playlist gets 5, the chunk store 15 and
        /// the caption list 35.
        /// </summary>
        private void InitializeContainerFiles()
        {
            CurrentIndex = 0;
            _m3U8File = new M3U8File(MaxChunksCount);
            _chunksCollection = new ChunksCollection(3 * MaxChunksCount);
            _subtitles = new SubtitlesCollection(7 * MaxChunksCount);
        }

        private void FinalizeContainerFiles()
        {
            _m3U8File.Dispose();
            _subtitles.Dispose();
            _chunksCollection.Dispose();
        }

        protected virtual string GetChunkNameFromIndex(int chunkIndex)
        {
            return $"chunk?muxer={_muxerID}&id={chunkIndex}&onlyKeyframes=false";
        }

        #endregion

        #region IDisposable Members 

        /// <summary>
        /// Later calls return at once; setting _isDisposed also turns CreateChunk into a no-op.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;
            FinalizeContainerFiles();
        }

        #endregion
    }
}
