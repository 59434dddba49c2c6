/*
 * Channel message that carries audio, along with its codec and sample rate.
 */
using NetVideo.Codec;

namespace Core.Messages
{
    public sealed class AudioMessage : ChannelMessage, IAudioMessage
    {
        public CodecType AudioCodecType { get; set; }

        public int SampleRate { get; set; }
    }
}
