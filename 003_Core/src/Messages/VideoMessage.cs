/*
 * Video frame message with key-frame, substream, alarm and colour-inversion flags, plus a codec
 * name.
 */
using NetVideo;
using NetVideo.Codec;

namespace Core.Messages
{
    public class VideoMessage : ChannelMessage, IVideoMessage
    {
        public bool IsInvertedColors { get; set; }

        public bool IsKeyFrame { get; set; }

        public bool IsSubstream { get; set; }

        public bool HasAlarm { get; set; }

        public string CodecType { get; set; }

        /// <summary>
        /// Shallow copy: Data is the same IFrameData object, so disposing the payload through one
        /// message affects the clone too.
        /// </summary>
        public VideoMessage Clone()
        {
            return new VideoMessage()
            {
                IsSubstream = IsSubstream,
                CodecType = CodecType,
                IsInvertedColors = IsInvertedColors,
                IsKeyFrame = IsKeyFrame,
                ChannelID = ChannelID,
                Data = Data,
                Timestamp = Timestamp,
                KeyFrameIdx = KeyFrameIdx,
                SequenceID = SequenceID,
                HasAlarm = HasAlarm
            };
        }
    }
}
