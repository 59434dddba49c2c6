/*
 * Serializable snapshot of a video or audio message. The constructor copies the fields specific to
 * the message kind, sets MessageType, and copies the payload bytes into a managed MockFrameData.
 * ToVideoMessage and ToAudioMessage rebuild a live message, copying those bytes back into fresh
 * native memory. A round trip therefore produces independent payload copies instead of shared
 * buffers.
 */
using System;
using System.IO;
using System.Runtime.Serialization;

using Common.Annotations;

using NetVideo;
using NetVideo.Codec;

namespace Core.Messages
{
    [Serializable]
    public class ChannelMessageDTO : ChannelMessage
    {
        /// <summary>
        /// Backing field for Data. It can only hold a MockFrameData, so the payload stays a managed
        /// byte array that can be serialized.
        /// </summary>
        private MockFrameData _data;

        [DataMember]
        public bool IsInvertedColors { get; set; }

        [DataMember]
        public bool IsKeyFrame { get; set; }

        [DataMember]
        public bool IsSubstream { get; set; }

        [DataMember]
        public bool HasAlarm { get; set; }

        [DataMember]
        public string CodecType { get; set; }

        [DataMember]
        public CodecType AudioCodecType { get; set; }

        [DataMember]
        public int SampleRate { get; set; }

        [DataMember]
        public MessageType MessageType { get; set; }

        [DataMember]
        public override IFrameData Data
        {
            get => _data;
            // Any other IFrameData, such as native memory, becomes null through the as-cast
            // instead of being rejected.
            set => _data = value as MockFrameData;
        }

        // Only serializable type is allowed in constructor parameter type
        public ChannelMessageDTO([NotNull] ChannelMessage message)
        {
            // If the message matches neither branch, MessageType stays at its default, Video, and
            // the kind-specific fields keep their defaults.
            if (message is VideoMessage video)
            {
                IsSubstream = video.IsSubstream;
                IsKeyFrame = video.IsKeyFrame;
                IsInvertedColors = video.IsInvertedColors;
                HasAlarm = video.HasAlarm;
                CodecType = video.CodecType;

                MessageType = MessageType.Video;
            }

            if (message is AudioMessage audio)
            {
                AudioCodecType = audio.AudioCodecType;
                SampleRate = audio.SampleRate;

                MessageType = MessageType.Audio;
            }

            ChannelID = message.ChannelID;
            Timestamp = message.Timestamp;
            SequenceID = message.SequenceID;
            IsPreview = message.IsPreview;
            KeyFrameIdx = message.KeyFrameIdx;

            // The payload is written into a MemoryStream and rewound to 0 so that MockFrameData
            // reads it from the start; without the rewind its array would be left as zeros.
            using (Stream dataStream = new MemoryStream())
            {
                message.Data.WriteTo(dataStream);

                dataStream.Position = 0;
                _data = new MockFrameData(dataStream);
            }
        }

        /// <summary>
        /// Requires a non-null _data. Each call allocates new native memory for Data, so calling it
        /// twice gives two separate copies.
        /// </summary>
        public AudioMessage ToAudioMessage()
        {
            var codec = AudioCodecType;
            return new AudioMessage()
            {
                AudioCodecType = codec,
                SampleRate = SampleRate,
                ChannelID = ChannelID,
                Data = _data.ToNativeData(),
                Timestamp = Timestamp,
                KeyFrameIdx = KeyFrameIdx,
                SequenceID = SequenceID
            };
        }

        public VideoMessage ToVideoMessage()
        {
            return new VideoMessage
            {
                IsSubstream = IsSubstream,
                CodecType = CodecType,
                IsInvertedColors = IsInvertedColors,
                IsKeyFrame = IsKeyFrame,
                ChannelID = ChannelID,
                Data = _data.ToNativeData(),
                Timestamp = Timestamp,
                KeyFrameIdx = KeyFrameIdx,
                SequenceID = SequenceID,
                HasAlarm = HasAlarm
            };
        }
    }
}
