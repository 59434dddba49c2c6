/*
 * Keeps a bounded, lock-guarded list of timestamp captions, one per wall-clock second of video.
 * PushBlock spreads a chunk's duration evenly over its frames and, each time a frame's second
 * changes, emits a caption covering the span, labelled with the time that opened it and tagged
 * with the chunk index. PushSubtitle appends and drops the oldest entry beyond Capacity, and
 * GetSubtitles hands out a copy.
 */
using Core;
using Core.Messages;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Muxers.InMemoryHlsMuxer
{
    public class SubtitleDTO : ISubtitle
    {
        public SubtitleDTO(int chunkId, double duration, double startTime, string subtitle)
        {
            SN = chunkId;
            Duration = duration;
            Start = startTime;
            Subtitle = subtitle;
        }

        public int SN { get; }
        public double Duration { get; }
        public double Start { get; }
        public string Subtitle { get; }
    }

    public class SubtitlesCollection : IDisposable
    {
        public int Capacity { get; }

        #region Collection fields

        private List<ISubtitle> _buffer;
        private object _bufferLock = new object();

        #endregion;

        #region Operation fields

        private TimeSpan _previousMuxerTime = TimeSpan.Zero;
        private DateTime _previousBlockLastTimestamp = DateTime.MinValue;

        #endregion;

        #region Constructor

        public SubtitlesCollection(int capacity)
        {
            if (capacity <= 0) throw new ArgumentException("Capacity MUST be greater than zero!");

            Capacity = capacity;
            // One spare slot because PushSubtitle adds before it trims.
            _buffer = new List<ISubtitle>(Capacity + 1);
        }

        #endregion;

        #region Api methods

        internal void PushBlock(int id, VideoBlock block, TimeSpan muxerTime, TimeSpan blockDuration)
        {
            if (_previousBlockLastTimestamp == DateTime.MinValue)
            {
                // First block only: the comparison starts from 40 ms before its first frame, as if
                // one 40 ms frame preceded it.
                _previousBlockLastTimestamp = block.Frames.First().Timestamp.Add(-TimeSpan.FromMilliseconds(40));
            }

            // Every frame gets an equal share; example: 2 s over 50 frames gives 40 ms.
            var frameDuration = TimeSpan.FromTicks(blockDuration.Ticks / block.Frames.Count);
            var previousTimestamp = _previousBlockLastTimestamp;
            var start = muxerTime;
            var previousStart = start;

            foreach (var frame in block.Frames)
            {
                start += frameDuration;
                // Only the seconds field is compared; when it changes, the span since
                // previousStart is captioned with the timestamp that opened it, and a new span
                // starts here.
                if (frame.Timestamp.Second != previousTimestamp.Second)
                {
                    var duration = start - previousStart;
                    PushSubtitle(id, duration.TotalSeconds, previousStart.TotalSeconds, previousTimestamp.ToString($"dd\\.MM\\.yyyy HH:mm:ss"));
                    previousTimestamp = frame.Timestamp;
                    previousStart = start;
                }
            }
            var dd = start - previousStart;
            // Closes the last open span, so every block yields at least one caption; the block's
            // last timestamp carries over to the next call.
            PushSubtitle(id, dd.TotalSeconds, previousStart.TotalSeconds, previousTimestamp.ToString($"dd\\.MM\\.yyyy HH:mm:ss"));
            _previousBlockLastTimestamp = block.Frames.Last().Timestamp;
            _previousMuxerTime = muxerTime;
        }

        public void PushSubtitle(int id, double duration, double startTime, string subtitle)
        {
            lock (_bufferLock)
            {
                var dto = new SubtitleDTO(id, duration, startTime, subtitle);
                _buffer.Add(dto);
                // With Capacity 35, the 36th caption removes the oldest.
                if (_buffer.Count > Capacity)
                {
                    _buffer.RemoveAt(0);
                }
            }
        }

        public List<ISubtitle> GetSubtitles()
        {
            lock (_bufferLock)
            {
                // A copy, so callers can enumerate it while writers push new captions.
                return _buffer.ToList();
            }
        }

        #endregion

        #region Dispose pattern

        public void Dispose()
        {
            lock (_bufferLock)
            {
                _buffer.Clear();
            }
        }

        #endregion
    }
}
