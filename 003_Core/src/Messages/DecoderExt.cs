/*
 * Lets a decoder accept any IFrameData. Only native-memory payloads reach the decoder; any other
 * kind returns false without calling it.
 */
using Common.Annotations;

using NetVideo.Codec.Export;

namespace Core.Messages
{
    public static class DecoderExt
    {
        public static bool Decode(this IAudioDecoder decoder, [NotNull] IFrameData data)
        {
            return data is SafeNativeMemoryHandle nativeData && decoder.Decode(nativeData.DangerousGetHandle(), nativeData.Size);
        }
    }
}
