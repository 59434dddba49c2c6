/*
 * Read-only view of an audio message: codec and sample rate.
 */
using NetVideo.Codec;

namespace Core.Messages
{
    public interface IAudioMessage : IChannelMessage
    {
        CodecType AudioCodecType { get; }
        int SampleRate { get; }
    }
}
