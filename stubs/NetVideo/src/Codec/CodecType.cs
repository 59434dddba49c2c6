// Stands in for the recording server's codec library (NetVideo.Codec): one codec enum for the
// parts, which spell some codecs differently; the second spelling is an alias of the first.
namespace NetVideo.Codec
{
    public enum CodecType
    {
        Undefined = 0,
        Default,
        H264,
        H265,
        Mjpeg,
        MJPEG = Mjpeg,
        Mpeg4,
        MPEG = Mpeg4,
        WebM,
        WEBM = WebM,
        Gsm,
        GSM = Gsm,
        Ulaw,
        ULaw = Ulaw,
        Alaw,
        ALaw = Alaw,
        G726_16k,
        G726_16K = G726_16k,
        G726_24k,
        G726_24K = G726_24k,
        G726_32k,
        G726_32K = G726_32k,
        G726_40k,
        G726_40K = G726_40k,
        G729,
        Pcm,
        PCM = Pcm,
        OggVorbis,
        ADPCM,
        G721,
        G722,
        G723,
        G726,
        G711U,
        AAC
    }
}
