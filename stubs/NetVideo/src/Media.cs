// Stands in for the recording server's client library (NetVideo): the media packets it raises
// and the enums that describe them.
using System;

namespace NetVideo
{
    public enum AlarmType
    {
        None,
        Signaling
    }

    public enum ImageCodecType
    {
        None,
        Hik,
        MJpeg,
        MPEG4,
        H264,
        H265
    }

    public enum AudioCodecType
    {
        PCM,
        OggVorbis,
        Speex,
        ADPCM,
        G721,
        G722,
        G723,
        G726,
        G729,
        G711U,
        G711A,
        AAC
    }

    public abstract class MediaPacket
    {
        public int ChannelID { get; set; }
        public DateTime Timestamp { get; set; }
        public int KeyFrameIdx { get; set; }
        public byte[] Data { get; set; }

        /// <summary>
        /// The archive playback request that this packet answers; 0 for live video.
        /// </summary>
        public int PlayerSequenceID { get; set; }

        internal static MediaPacket FromWire(WireMessage message)
        {
            switch (message.Type)
            {
                case "video":
                    return new NetVideoImage
                    {
                        ChannelID = message.ChannelId,
                        Timestamp = message.Time,
                        KeyFrameIdx = message.KeyFrameIdx,
                        Data = message.Data,
                        PlayerSequenceID = message.Seq,
                        IsKeyFrame = message.KeyFrame,
                        IsSubstream = message.Substream,
                        ImageCodecType = ImageCodecType.H264
                    };
                case "audio":
                    return new NetVideoAudio
                    {
                        ChannelID = message.ChannelId,
                        Timestamp = message.Time,
                        KeyFrameIdx = message.KeyFrameIdx,
                        Data = message.Data,
                        PlayerSequenceID = message.Seq,
                        AudioCodecType = AudioCodecType.PCM,
                        SampleRate = message.SampleRate
                    };
                default:
                    return null;
            }
        }
    }

    public class NetVideoImage : MediaPacket
    {
        public bool IsInvertedColors { get; set; }
        public bool IsKeyFrame { get; set; }
        public bool IsSubstream { get; set; }
        public AlarmType Alarm { get; set; }
        public ImageCodecType ImageCodecType { get; set; }
    }

    public class NetVideoAudio : MediaPacket
    {
        public AudioCodecType AudioCodecType { get; set; }
        public int SampleRate { get; set; }
    }
}
