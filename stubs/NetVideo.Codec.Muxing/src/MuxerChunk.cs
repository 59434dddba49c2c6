// Stands in for the recording server's muxing library (NetVideo.Codec.Muxing): writes one
// MPEG-TS chunk in memory. PAT and PMT open it, then every frame becomes one PES with PTS/DTS
// (90 kHz) in 188-byte packets, the first of which carries the PCR.
using System;
using System.IO;
using Core.Messages;
using NetVideo.Codec;

namespace NetVideo.Codec.Muxing
{
    public enum MuxerType
    {
        TS
    }

    public sealed class MuxerChunk : IDisposable
    {
        public const int PacketSize = 188;
        public const int PmtPid = 0x1000;
        public const int VideoPid = 0x100;
        private const int PayloadSize = PacketSize - 4;

        private readonly MemoryStream _output = new MemoryStream();
        private byte _streamType;
        private int _patCounter;
        private int _pmtCounter;
        private int _videoCounter;
        private bool _isClosed;

        public MuxerChunk(MuxerType muxerType)
        {
        }

        /// <summary>
        /// Takes H.264 and H.265; other codecs are refused.
        /// </summary>
        public void Initialize(CodecType codecType)
        {
            switch (codecType)
            {
                case CodecType.H264:
                    _streamType = 0x1B;
                    break;
                case CodecType.H265:
                    _streamType = 0x24;
                    break;
                default:
                    throw new NotSupportedException($"Codec {codecType} can't be muxed to MPEG-TS.");
            }

            WriteSection(0, BuildPat(), ref _patCounter);
            WriteSection(PmtPid, BuildPmt(), ref _pmtCounter);
        }

        public void PushData(IFrameData data, TimeSpan time, bool isKeyFrame)
        {
            if (_streamType == 0 || _isClosed)
                throw new InvalidOperationException("The chunk is not open.");

            var clock = time.Ticks * 9 / 1000;
            var pes = new MemoryStream();
            var payloadLength = 13 + data.Size;
            pes.Write(new byte[] { 0, 0, 1, 0xE0 });
            // Video PES packets longer than 65535 bytes leave the length unbounded (0).
            var length = payloadLength <= 0xFFFF ? payloadLength : 0;
            pes.WriteByte((byte)(length >> 8));
            pes.WriteByte((byte)length);
            pes.WriteByte(0x80);
            pes.WriteByte(0xC0);
            pes.WriteByte(10);
            pes.Write(EncodeTimestamp(0x3, clock));
            pes.Write(EncodeTimestamp(0x1, clock));
            data.WriteTo(pes);

            var bytes = pes.ToArray();
            var offset = 0;
            var first = true;
            while (offset < bytes.Length)
            {
                byte[] adaptation = null;
                if (first)
                {
                    adaptation = new byte[8];
                    adaptation[0] = 7;
                    adaptation[1] = (byte)(0x10 | (isKeyFrame ? 0x40 : 0));
                    EncodePcr(clock).CopyTo(adaptation, 2);
                }

                offset += WritePacket(VideoPid, first, ref _videoCounter, adaptation, bytes, offset);
                first = false;
            }
        }

        public void CloseChunk()
        {
            _isClosed = true;
        }

        public byte[] ToArray()
        {
            return _output.ToArray();
        }

        public void Dispose()
        {
            _output.Dispose();
        }

        /// <summary>
        /// Writes one packet with as much of the payload as fits, stuffing the adaptation field
        /// when less is left; returns the payload bytes written.
        /// </summary>
        private int WritePacket(int pid, bool unitStart, ref int counter, byte[] adaptation, byte[] payload, int offset)
        {
            var adaptationLength = adaptation?.Length ?? 0;
            var count = Math.Min(payload.Length - offset, PayloadSize - adaptationLength);
            var stuffing = PayloadSize - adaptationLength - count;
            if (stuffing > 0)
            {
                var grown = new byte[adaptationLength + stuffing];
                if (adaptation == null)
                {
                    grown[0] = (byte)(grown.Length - 1);
                    if (grown.Length > 1)
                        grown[1] = 0;
                    for (var i = 2; i < grown.Length; i++)
                        grown[i] = 0xFF;
                }
                else
                {
                    adaptation.CopyTo(grown, 0);
                    grown[0] = (byte)(grown.Length - 1);
                    for (var i = adaptation.Length; i < grown.Length; i++)
                        grown[i] = 0xFF;
                }

                adaptation = grown;
            }

            _output.WriteByte(0x47);
            _output.WriteByte((byte)((unitStart ? 0x40 : 0) | (pid >> 8)));
            _output.WriteByte((byte)pid);
            _output.WriteByte((byte)((adaptation != null ? 0x30 : 0x10) | counter));
            counter = (counter + 1) & 0x0F;
            if (adaptation != null)
                _output.Write(adaptation);
            _output.Write(payload, offset, count);
            return count;
        }

        private void WriteSection(int pid, byte[] section, ref int counter)
        {
            var packet = new byte[PayloadSize];
            Array.Fill(packet, (byte)0xFF);
            packet[0] = 0;
            section.CopyTo(packet, 1);
            WritePacket(pid, true, ref counter, null, packet, 0);
        }

        private static byte[] BuildPat()
        {
            return WithCrc(new byte[] { 0x00, 0xB0, 13, 0x00, 0x01, 0xC1, 0x00, 0x00, 0x00, 0x01, (byte)(0xE0 | (PmtPid >> 8)), PmtPid & 0xFF });
        }

        private byte[] BuildPmt()
        {
            return WithCrc(new byte[]
            {
                0x02, 0xB0, 18, 0x00, 0x01, 0xC1, 0x00, 0x00,
                (byte)(0xE0 | (VideoPid >> 8)), VideoPid & 0xFF, 0xF0, 0x00,
                _streamType, (byte)(0xE0 | (VideoPid >> 8)), VideoPid & 0xFF, 0xF0, 0x00
            });
        }

        private static byte[] WithCrc(byte[] section)
        {
            var crc = Crc32(section);
            var result = new byte[section.Length + 4];
            section.CopyTo(result, 0);
            result[section.Length] = (byte)(crc >> 24);
            result[section.Length + 1] = (byte)(crc >> 16);
            result[section.Length + 2] = (byte)(crc >> 8);
            result[section.Length + 3] = (byte)crc;
            return result;
        }

        /// <summary>
        /// The MPEG-2 CRC: polynomial 0x04C11DB7, not reflected, no final XOR.
        /// </summary>
        public static uint Crc32(byte[] data)
        {
            var crc = 0xFFFFFFFFu;
            foreach (var b in data)
            {
                crc ^= (uint)b << 24;
                for (var i = 0; i < 8; i++)
                    crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
            }

            return crc;
        }

        private static byte[] EncodeTimestamp(int prefix, long clock)
        {
            return new[]
            {
                (byte)((prefix << 4) | (int)(((clock >> 30) & 0x07) << 1) | 1),
                (byte)(clock >> 22),
                (byte)((((clock >> 15) & 0x7F) << 1) | 1),
                (byte)(clock >> 7),
                (byte)(((clock & 0x7F) << 1) | 1)
            };
        }

        private static byte[] EncodePcr(long clock)
        {
            return new[]
            {
                (byte)(clock >> 25),
                (byte)(clock >> 17),
                (byte)(clock >> 9),
                (byte)(clock >> 1),
                (byte)(((clock & 1) << 7) | 0x7E),
                (byte)0
            };
        }
    }
}
