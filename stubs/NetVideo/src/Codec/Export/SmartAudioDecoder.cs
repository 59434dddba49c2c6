// Stands in for the recording server's codec library (NetVideo.Codec.Export): the audio decoder
// of the exporters. 16-bit PCM comes out as it is; other codecs it can't decode.
using System;
using System.Runtime.InteropServices;

namespace NetVideo.Codec.Export
{
    public interface IAudioDecoder
    {
        bool Decode(IntPtr data, int size);
    }

    public sealed class SmartAudioDecoder : IAudioDecoder, IDisposable
    {
        private CodecType _codecType;
        private byte[] _decoded;

        public void SetCodec(CodecType codecType)
        {
            _codecType = codecType;
        }

        public bool Decode(IntPtr data, int size)
        {
            _decoded = null;
            if (_codecType != CodecType.Default && _codecType != CodecType.Pcm)
                return false;

            _decoded = new byte[size];
            Marshal.Copy(data, _decoded, 0, size);
            return true;
        }

        public byte[] GetDecodedData()
        {
            return _decoded;
        }

        public void Dispose()
        {
            _decoded = null;
        }
    }
}
