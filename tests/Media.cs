/*
 * Supplies test video and a minimal MPEG-TS parser. Video turns the sample frames into 25 fps
 * messages. ReadTs splits a transport stream into packets, from which VideoPts reads the PTS of
 * each video frame start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Core.Messages;
using NetVideoStandIn;

namespace Tests
{
    /// <summary>
    /// Frames of the stand-in's sample and a reader of the MPEG-TS the muxer writes.
    /// </summary>
    public static class Media
    {
        /// <summary>
        /// Loaded once from sample.h264 in the test output folder and split into frames by
        /// MediaFile.Split.
        /// </summary>
        public static readonly List<MediaFrame> Frames = MediaFile.Split(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "sample.h264")));

        /// <summary>
        /// Yields count messages 40 ms apart, cycling through Frames from firstFrame, so an offset
        /// can start the sequence mid-GOP.
        /// </summary>
        public static IEnumerable<VideoMessage> Video(DateTime start, int count, int firstFrame = 0)
        {
            for (var i = 0; i < count; i++)
            {
                var frame = Frames[(firstFrame + i) % Frames.Count];
                yield return new VideoMessage
                {
                    Timestamp = start.AddMilliseconds(40 * i),
                    IsKeyFrame = frame.IsKeyFrame,
                    CodecType = "h264",
                    Data = FrameDataFactory.FromBytes(frame.Data)
                };
            }
        }

        public class TsPacket
        {
            public int Pid;
            public bool UnitStart;
            public int Counter;
            public bool RandomAccess;
            public long? Pcr;
            public byte[] Payload;
        }

        public static List<TsPacket> ReadTs(byte[] ts)
        {
            if (ts.Length % 188 != 0)
                throw new InvalidDataException("Not a whole number of TS packets.");
            var packets = new List<TsPacket>();
            for (var offset = 0; offset < ts.Length; offset += 188)
            {
                var p = ts.AsSpan(offset, 188);
                if (p[0] != 0x47)
                    throw new InvalidDataException("Lost TS sync.");
                // PID is the low 5 bits of byte 1 joined with byte 2, unit start is bit 0x40 of
                // byte 1, and the continuity counter is the low nibble of byte 3.
                var packet = new TsPacket { Pid = ((p[1] & 0x1F) << 8) | p[2], UnitStart = (p[1] & 0x40) != 0, Counter = p[3] & 0x0F };
                var payloadStart = 4;
                // Bit 0x20 of byte 3 marks an adaptation field; its length byte comes first, its
                // flags byte gives random access (0x40) and PCR presence (0x10), and the payload
                // follows it.
                if ((p[3] & 0x20) != 0)
                {
                    var length = p[4];
                    if (length > 0)
                    {
                        packet.RandomAccess = (p[5] & 0x40) != 0;
                        if ((p[5] & 0x10) != 0)
                            packet.Pcr = ((long)p[6] << 25) | ((long)p[7] << 17) | ((long)p[8] << 9) | ((long)p[9] << 1) | ((long)p[10] >> 7);
                    }
                    payloadStart = 5 + length;
                }
                packet.Payload = p.Slice(payloadStart).ToArray();
                packets.Add(packet);
            }
            return packets;
        }

        /// <summary>
        /// The PTS of every video PES, in 90 kHz ticks.
        /// </summary>
        public static List<long> VideoPts(byte[] ts, int videoPid = 0x100)
        {
            // The PTS sits at offset 9 of the PES, right after its fixed header, provided each
            // video PES begins in a unit-start packet and carries a PTS.
            return ReadTs(ts).Where(p => p.Pid == videoPid && p.UnitStart).Select(p => ReadTimestamp(p.Payload, 9)).ToList();
        }

        public static long ReadTimestamp(byte[] pes, int at)
        {
            // Assembles 33 bits: 3 from the first byte and 15 from each following pair, dropping
            // the marker bits.
            return ((long)(pes[at] >> 1) & 0x07) << 30 | (long)pes[at + 1] << 22 | (long)(pes[at + 2] >> 1) << 15 | (long)pes[at + 3] << 7 | (long)(pes[at + 4] >> 1);
        }
    }
}
