/*
 * Video frame flags and codec name on top of the basic message.
 */
using NetVideo;

namespace Core.Messages
{
    public interface IVideoMessage : IChannelMessage
    {
        bool IsInvertedColors { get; set; }

        bool IsKeyFrame { get; set; }

        bool IsSubstream { get; set; }

        bool HasAlarm { get; set; }

        string CodecType { get; set; }
    }
}
