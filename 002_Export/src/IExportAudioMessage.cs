/*
 * Extends an export message with an audio codec type and sample rate.
 */
using NetVideo.Codec;

namespace Export
{
    public interface IExportAudioMessage : IExportMessage
    {
        CodecType AudioCodecType { get; set; }
        int SampleRate { get; set; }
    }
}
