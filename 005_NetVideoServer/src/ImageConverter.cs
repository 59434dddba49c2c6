/*
 * Extension methods turn NetVideo video and audio frames into the Core VideoMessage and
 * AudioMessage types. They copy the timing, channel and sequence fields and map the codec enums.
 * Frame bytes go through FrameDataFactory.FromBytes, and the player sequence id becomes
 * SequenceID. Video codecs map to lowercase name strings and audio codecs map to the Core
 * CodecType enum, and the two mappings treat unknown values differently.
 */
using System;
using Core.Messages;
using NetVideo;
using NetVideo.Codec;

namespace NetVideoServer
{
    internal static class ImageConverter
    {
        public static VideoMessage ToVideoMessage(this NetVideoImage msg)
        {
            // HasAlarm is true only for AlarmType.Signaling; every other alarm value reads as no
            // alarm.
            var result = new VideoMessage
            {
                Data = FrameDataFactory.FromBytes(msg.Data),
                Timestamp = msg.Timestamp,
                ChannelID = msg.ChannelID,
                KeyFrameIdx = msg.KeyFrameIdx,
                IsInvertedColors = msg.IsInvertedColors,
                IsKeyFrame = msg.IsKeyFrame,
                IsSubstream = msg.IsSubstream,
                SequenceID = msg.PlayerSequenceID,
                HasAlarm = msg.Alarm == AlarmType.Signaling,
                CodecType = ToCodecType(msg.ImageCodecType)
            };
            return result;
        }

        public static AudioMessage ToAudioMessage(this NetVideoAudio audio)
        {
            var result = new AudioMessage
            {
                Timestamp = audio.Timestamp,
                ChannelID = audio.ChannelID,
                KeyFrameIdx = audio.KeyFrameIdx,
                AudioCodecType = ToCodecType(audio.AudioCodecType),
                SampleRate = audio.SampleRate,
                SequenceID = audio.PlayerSequenceID,
                Data = FrameDataFactory.FromBytes(audio.Data)
            };
            return result;
        }

        /// <summary>
        /// None maps to "netvideo", and any value not listed falls back to "h264" instead of
        /// failing.
        /// </summary>
        private static string ToCodecType(ImageCodecType codecType)
        {
            switch (codecType)
            {
                case ImageCodecType.None:
                    return "netvideo";

                case ImageCodecType.Hik:
                    return "hik";

                case ImageCodecType.MJpeg:
                    return "mjpeg";

                case ImageCodecType.MPEG4:
                    return "mpeg4";

                case ImageCodecType.H264:
                    return "h264";

                case ImageCodecType.H265:
                    return "h265";

                default:
                    return "h264";
            }
        }

        /// <summary>
        /// PCM, Speex and G711A all map to CodecType.Default, so consumers cannot tell them apart.
        /// Any value not listed throws ArgumentOutOfRangeException, which ToAudioMessage passes on
        /// to its caller.
        /// </summary>
        private static CodecType ToCodecType(AudioCodecType codec)
        {
            switch (codec)
            {
                case AudioCodecType.PCM:
                    return CodecType.Default;

                case AudioCodecType.OggVorbis:
                    return CodecType.OggVorbis;

                case AudioCodecType.Speex:
                    return CodecType.Default;

                case AudioCodecType.ADPCM:
                    return CodecType.ADPCM;

                case AudioCodecType.G721:
                    return CodecType.G721;

                case AudioCodecType.G722:
                    return CodecType.G722;

                case AudioCodecType.G723:
                    return CodecType.G723;

                case AudioCodecType.G726:
                    return CodecType.G726;

                case AudioCodecType.G729:
                    return CodecType.G729;

                case AudioCodecType.G711U:
                    return CodecType.G711U;

                case AudioCodecType.G711A:
                    return CodecType.Default;

                case AudioCodecType.AAC:
                    return CodecType.AAC;

                default:
                    throw new ArgumentOutOfRangeException(nameof(codec), codec, null);
            }
        }
    }
}
