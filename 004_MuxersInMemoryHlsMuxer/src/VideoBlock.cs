/*
 * Holds the frames buffered for one chunk and derives the chunk's codec and duration from them.
 * Duration scales the first-to-last timestamp span by n/(n-1) to count the final frame's own
 * interval, rounds it to hundredths of a second and falls back to 40 ms when the result is zero.
 * CodecType maps the first frame's codec name, or is Undefined for an empty block.
 */
using Core.Messages;
using NetVideo.Codec;
using System;
using System.Collections.Generic;

namespace Muxers.InMemoryHlsMuxer
{
    internal class VideoBlock
    {
        private readonly List<VideoMessage> _frames = new List<VideoMessage>();
        
        public IReadOnlyList<VideoMessage> Frames => _frames;
        public CodecType CodecType => Frames.Count > 0 ? 
                ConvertToCodecType(Frames[0].CodecType) : 
                CodecType.Undefined;

        public TimeSpan Duration
        {
            get
            {
                var duration = TimeSpan.Zero;
                if (_frames.Count > 0)
                {
                    var originalDuration = _frames[_frames.Count - 1].Timestamp - _frames[0].Timestamp;
                    // Example: 3 frames at 0, 40 and 80 ms span 0.08 s, and times 3/2 gives 0.12
                    // s. With one frame, 0 times 1/0.0 is NaN, which is caught below.
                    var multiplyingFactor = _frames.Count / (_frames.Count - 1.0);
                    var calculatedDuration = Math.Round(originalDuration.TotalSeconds * multiplyingFactor, 2);
                    if (!Double.IsNaN(calculatedDuration))
                    {
                        duration = TimeSpan.FromSeconds(calculatedDuration);
                    }
                    else
                    {
                        duration = TimeSpan.Zero;
                    }
                }
                // Zero comes from an empty or one-frame block, equal timestamps or a span that
                // rounds to 0.00 s; each reports 40 ms.
                if (duration == TimeSpan.Zero)
                {
                    return TimeSpan.FromMilliseconds(40);
                }
                return duration;
            }
        }

        public void AddFrame(VideoMessage frame)
        {
            _frames.Add(frame);
        }

        /// <summary>
        /// Case-sensitive match on lower-case names; any other name, null included, gives
        /// Undefined.
        /// </summary>
        private static CodecType ConvertToCodecType(string codecType)
        {
            switch (codecType)
            {
                case "h264":
                    return CodecType.H264;
                case "h265":
                    return CodecType.H265;
                case "mjpeg":
                    return CodecType.MJPEG;
                case "mpeg4":
                    return CodecType.MPEG;
                case "webm":
                    return CodecType.WEBM;
                case "gsm":
                    return CodecType.GSM;
                case "ulaw":
                    return CodecType.ULaw;
                case "alaw":
                    return CodecType.ALaw;
                case "g726_16k":
                    return CodecType.G726_16K;
                case "g726_24k":
                    return CodecType.G726_24K;
                case "g726_32k":
                    return CodecType.G726_32K;
                case "g726_40k":
                    return CodecType.G726_40K;
                case "g729":
                    return CodecType.G729;
                case "pcm":
                    return CodecType.PCM;
                default:
                    return CodecType.Undefined;
            }
        }
    }
}
