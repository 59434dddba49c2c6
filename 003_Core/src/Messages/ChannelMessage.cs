/*
 * Base for frames on a channel stream: channel, timestamp, key-frame index, sequence number,
 * preview flag and payload. Data is virtual so that a subclass can restrict which payload type it
 * holds.
 */
using NetVideo;

using System;
using System.Runtime.Serialization;

namespace Core.Messages
{
    [Serializable]
    public abstract class ChannelMessage : IChannelMessage
    {
        [DataMember]
        public int ChannelID { get; set; }

        [DataMember]
        public DateTime Timestamp { get; set; }

        [DataMember]
        public int KeyFrameIdx { get; set; }

        [DataMember]
        public virtual IFrameData Data { get; set; }

        [DataMember]
        public int SequenceID { get; set; }

        [DataMember]
        public bool IsPreview { get; set; }
    }
}
