/*
 * Checks the in-memory HLS muxing pieces one at a time: the short and long playlist providers that
 * cut chunks at keyframes, the playlist text and chunk window, the TS writer, the per-second
 * captions and the archive muxer's pacing. Input comes from Media.Video at 25 frames a second. The
 * tests expect a keyframe every 25 frames, giving one-second blocks. TS output is checked by
 * parsing it back with Media.ReadTs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;
using Core;
using Core.Messages;
using Muxers.InMemoryHlsMuxer;
using NetVideo.Codec;
using NetVideo.Codec.Muxing;
using Xunit;

namespace Tests
{
    public class MuxingRulesTests
    {
        private static readonly DateTime Start = new DateTime(2026, 5, 4, 10, 0, 0);

        [Fact]
        public async Task ShortProvider_CutsOneChunkPerKeyframeBlockAndDropsFramesBeforeTheFirstKeyframe()
        {
            using var provider = new ShortPlaylistProvider(5, TimeSpan.FromSeconds(2));
            provider.Initialize("m");
            // Starts mid-GOP: the first 15 frames come before any keyframe.
            foreach (var frame in Media.Video(Start, 15 + 25 * 3 + 1, firstFrame: 10))
                await provider.AddFrameAsync(frame, CancellationToken.None);

            // The closing extra frame is a keyframe that ends the third block, so three chunks of
            // 25 frames exist, each opening on its keyframe.
            Assert.True(provider.HasEnoughChunks);
            Assert.Equal(3, provider.CurrentChunksCount);
            for (var id = 0; id < 3; id++)
            {
                var packets = Media.ReadTs(ReadAll(provider.GetChunk(id)));
                var frames = packets.Where(p => p.Pid == MuxerChunk.VideoPid && p.UnitStart).ToList();
                Assert.Equal(25, frames.Count);
                Assert.True(frames[0].RandomAccess);
                Assert.All(frames.Skip(1), f => Assert.False(f.RandomAccess));
            }
            // Chunk ids past the last one cut return null rather than throwing.
            Assert.Null(provider.GetChunk(3));
        }

        [Fact]
        public async Task LongProvider_CutsChunksOfWholeKeyframeBlocksUpToTheMaximum()
        {
            using var provider = new LongPlaylistProvider(5, TimeSpan.FromSeconds(3));
            provider.Initialize("m");
            // 151 frames make six one-second blocks plus the keyframe that closes the sixth; with
            // a 3 s maximum, whole blocks are grouped three to a chunk.
            foreach (var frame in Media.Video(Start, 25 * 6 + 1))
                await provider.AddFrameAsync(frame, CancellationToken.None);

            // Three one-second blocks a chunk, from the first chunk on.
            Assert.Equal(2, provider.CurrentChunksCount);
            var frames = Media.ReadTs(ReadAll(provider.GetChunk(0))).Count(p => p.Pid == MuxerChunk.VideoPid && p.UnitStart);
            Assert.Equal(75, frames);
        }

        [Fact]
        public void Playlist_KeepsTheLatestChunksAndCountsTheMediaSequence()
        {
            // The playlist holds at most 3 chunks, so after five additions chunks 0 and 1 are
            // dropped and the media sequence becomes 2.
            var file = new M3U8File(3);
            file.Initialize(new M3U8FileHeader { TargetDuration = TimeSpan.FromSeconds(2) });
            for (var i = 0; i < 5; i++)
                file.AddChunk("chunk" + i, i == 4 ? 3.2 : 1.0);

            // The header asks for 2 s, but the 3.2 s chunk raises the target duration to 4, the
            // next whole second.
            var lines = file.GetContent().Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal(new[]
            {
                "#EXTM3U", "#EXT-X-VERSION:3", "#EXT-X-TARGETDURATION:4", "#EXT-X-MEDIA-SEQUENCE:2",
                "#EXTINF:1.000,", "chunk2", "#EXTINF:1.000,", "chunk3", "#EXTINF:3.200,", "chunk4"
            }, lines);

            // With capacity 2 only the two newest ids stay; one chunk object may sit under several
            // ids, and the third addition evicts id 0.
            var chunks = new ChunksCollection(2);
            var first = new MpegTsChunk(new MuxerChunk(MuxerType.TS));
            chunks.AddChunk(first, 0);
            chunks.AddChunk(first, 1);
            chunks.AddChunk(first, 2);
            Assert.Null(chunks.GetChunk(0));
            Assert.Same(first, chunks.GetChunk(2));
        }

        [Fact]
        public void TsChunk_StartsWithPatAndPmtAndStampsEveryFrame()
        {
            using var chunk = new MuxerChunk(MuxerType.TS);
            chunk.Initialize(CodecType.H264);
            var frames = Media.Video(Start, 3).ToList();
            // Times 10 s, 10.04 s and 10.08 s become PTS 900000, 903600 and 907200 at 90 kHz.
            chunk.PushData(frames[0].Data, TimeSpan.FromSeconds(10), true);
            chunk.PushData(frames[1].Data, TimeSpan.FromMilliseconds(10040), false);
            chunk.PushData(frames[2].Data, TimeSpan.FromMilliseconds(10080), false);
            chunk.CloseChunk();
            var bytes = chunk.ToArray();
            var packets = Media.ReadTs(bytes);

            Assert.Equal(0, packets[0].Pid);
            Assert.Equal(MuxerChunk.PmtPid, packets[1].Pid);
            // Skipping the pointer field leaves the 16-byte PAT section with its CRC; an MPEG
            // CRC-32 run over a section including its own CRC gives zero.
            var pat = packets[0].Payload.Skip(1).Take(16).ToArray();
            Assert.Equal(0u, MuxerChunk.Crc32(pat));
            var pmt = packets[1].Payload.Skip(1).Take(21).ToArray();
            Assert.Equal(0u, MuxerChunk.Crc32(pmt));
            // Byte 12 of the PMT section is the first stream type; 0x1B is H.264.
            Assert.Equal(0x1B, pmt[12]);

            var video = packets.Where(p => p.Pid == MuxerChunk.VideoPid).ToList();
            // Continuity counters run 0, 1, 2 and wrap after 15.
            Assert.Equal(Enumerable.Range(0, video.Count).Select(i => i & 0x0F), video.Select(p => p.Counter));
            Assert.Equal(new long[] { 900000, 903600, 907200 }, Media.VideoPts(bytes));
            // Each frame start carries a PCR equal to its PTS.
            Assert.Equal(new long?[] { 900000, 903600, 907200 }, video.Where(p => p.UnitStart).Select(p => p.Pcr));

            var payload = new MemoryStream();
            // The first frame's payload runs from the first video packet to the next unit start;
            // after the 19 bytes ahead of it, it must equal the frame's data.
            foreach (var packet in video.TakeWhile((p, i) => i == 0 || !p.UnitStart))
                payload.Write(packet.Payload);
            Assert.Equal(ReadAll(frames[0].Data), payload.ToArray().Skip(19).ToArray());

            using var mjpeg = new MuxerChunk(MuxerType.TS);
            Assert.Throws<NotSupportedException>(() => mjpeg.Initialize(CodecType.Mjpeg));
        }

        [Fact]
        public void Captions_AreOnePerSecondOfFrameTime()
        {
            var subtitles = new SubtitlesCollection(20);
            var block = new VideoBlock();
            // 50 frames from 10:00:00.500 cover parts of three seconds.
            foreach (var frame in Media.Video(Start.AddMilliseconds(500), 50))
                block.AddFrame(frame);

            // The block is placed at 4 s on the playlist timeline with a 2 s length; caption
            // starts are offsets from there and their durations fill those 2 s.
            subtitles.PushBlock(0, block, TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(2));

            var captions = subtitles.GetSubtitles();
            // What was handed out stays as it was while new captions come in.
            subtitles.PushBlock(1, block, TimeSpan.FromSeconds(6), TimeSpan.FromSeconds(2));
            Assert.Equal(new[] { "04.05.2026 10:00:00", "04.05.2026 10:00:01", "04.05.2026 10:00:02" }, captions.Select(c => c.Subtitle));
            Assert.Equal(new[] { 4.0, 4.56, 5.56 }, captions.Select(c => Math.Round(c.Start, 2)));
            Assert.Equal(2.0, Math.Round(captions.Sum(c => c.Duration), 2));
        }

        [Fact]
        public async Task ArchiveMuxer_PacesFramesByRecordedTimeOverSpeed()
        {
            // Muxes 26 frames covering 0 to 1 s and 25 more starting after the given gap, and
            // measures the time until Completed finishes.
            async Task<TimeSpan> MuxAsync(double speed, int gapSeconds)
            {
                var factory = new VideoMuxersFactory(new MuxersCollection());
                using var muxer = await factory.CreateArchiveAsync(speed, CancellationToken.None);
                var source = Channel.CreateUnbounded<ChannelMessage>();
                foreach (var frame in Media.Video(Start, 26).Concat(Media.Video(Start.AddSeconds(1 + gapSeconds), 25)))
                    source.Writer.TryWrite(frame);
                source.Writer.Complete();

                var clock = Stopwatch.StartNew();
                // The clock starts just before StartMuxing, so factory setup and queue filling are
                // not counted.
                muxer.StartMuxing(source.Reader);
                await muxer.Completed;
                return clock.Elapsed;
            }

            var normal = await MuxAsync(1, 0);
            var fast = await MuxAsync(4, 0);
            var withGap = await MuxAsync(4, 30);

            // About 2 s of recording: 2 s at speed 1, 0.5 s at speed 4; the 30 s gap is not waited for.
            Assert.InRange(normal.TotalSeconds, 1.85, 4.0);
            // Speed 4 must take at most three quarters of the speed-1 run, and a 30 s gap must not
            // push it past that.
            Assert.InRange(fast.TotalSeconds, 0.45, normal.TotalSeconds * 0.75);
            Assert.InRange(withGap.TotalSeconds, 0.45, normal.TotalSeconds * 0.75);
        }

        /// <summary>
        /// Both ReadAll helpers collect a chunk's stream or a frame's bytes into an array.
        /// </summary>
        private static byte[] ReadAll(IMediaChunk chunk)
        {
            var stream = new MemoryStream();
            chunk.GetStream().CopyTo(stream);
            return stream.ToArray();
        }

        private static byte[] ReadAll(IFrameData data)
        {
            var stream = new MemoryStream();
            data.WriteTo(stream);
            return stream.ToArray();
        }
    }
}
