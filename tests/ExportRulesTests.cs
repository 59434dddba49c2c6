/*
 * Checks ExportWriter and ExportContext against synthetic input. The writer test pushes 175 frames
 * 40 ms apart, with a ten-second break after the first 50, each beside a 640-byte audio block. It
 * then reads the timestamps, SRT and WAV side files that Close leaves next to the output. The
 * context test checks refusals before opening and the message text for that error.
 */
using System;
using System.IO;
using System.Linq;
using Export;
using NetVideo.Codec;
using NetVideo.Codec.Export;
using NetVideo.Codec.Interop;
using Xunit;

namespace Tests
{
    public class ExportRulesTests
    {
        private static readonly DateTime Start = new DateTime(2026, 5, 4, 2, 0, 0);

        /// <summary>
        /// Copies the bytes into a newly allocated native buffer of the same length.
        /// </summary>
        private static ExportMessageDataHandle Data(byte[] bytes)
        {
            var handle = new ExportMessageDataHandle(bytes.Length);
            System.Runtime.InteropServices.Marshal.Copy(bytes, 0, handle.DangerousGetHandle(), bytes.Length);
            return handle;
        }

        [Fact]
        public void ExportWriter_ShortensGapsToOneSecondAndKeepsAudioAlignedWithVideo()
        {
            var file = Path.Combine(Directory.CreateTempSubdirectory("export-writer").FullName, "out.mkv");
            string timestamps, subtitles;
            long audioBytes;
            using (var writer = new ExportWriter(file, 0.9f, true))
            {
                // Two seconds, a 10 s gap, five more seconds; 40 ms of audio beside every frame.
                var times = Enumerable.Range(0, 50).Select(i => Start.AddMilliseconds(40 * i))
                    .Concat(Enumerable.Range(0, 125).Select(i => Start.AddSeconds(12).AddMilliseconds(40 * i))).ToList();
                for (var i = 0; i < times.Count; i++)
                {
                    var frame = Media.Frames[i % 50];
                    writer.PushVideo(new ExportVideoMessage { Timestamp = times[i], CodecType = "h264", IsKeyFrame = frame.IsKeyFrame, Data = Data(frame.Data) });
                    writer.PushAudio(new ExportAudioMessage { Timestamp = times[i], AudioCodecType = CodecType.Default, SampleRate = 8000, Data = Data(new byte[640]) });
                }

                // The side files are read before disposal because the WAV file is gone afterwards,
                // as the final assertion shows.
                writer.Close();
                timestamps = File.ReadAllText(file + ".timestamps");
                subtitles = File.ReadAllText(file + ".srt");
                // Subtracting the 44-byte WAV header leaves samples only: 640 bytes per 40 ms is
                // 16000 bytes a second.
                audioBytes = new FileInfo(file + ".wav").Length - 44;
            }

            // One line precedes the frame times, so lines[50] is frame 49 at 49 × 40 = 1960 ms;
            // the frame recorded at 12 s follows at 1960 + 1000 = 2960 instead of 12000.
            var lines = timestamps.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            Assert.Equal("1960", lines[50].Trim());
            Assert.Equal("2960", lines[51].Trim());
            // Audio ends where the video timeline does (7.92 s): the gap is filled with 1 s of silence.
            Assert.Equal(16000 * 7.92, audioBytes);

            // Each cue's second line is its time range on the shortened timeline and its third the
            // recorded time, whose seconds still jump from 1 to 12.
            var cues = subtitles.Replace("\r", "").Split("\n\n", StringSplitOptions.RemoveEmptyEntries).Select(c => c.Split('\n')).ToList();
            Assert.Equal(new[] { "00:00:00,000 --> 00:00:01,000", "00:00:01,000 --> 00:00:02,960", "00:00:02,960 --> 00:00:03,960" }, cues.Take(3).Select(c => c[1]));
            Assert.Equal(new[] { 0, 1, 12, 13, 14, 15, 16 }, cues.Select(c => DateTime.Parse(c[2], System.Globalization.CultureInfo.CurrentCulture).Second));
            Assert.True(File.Exists(file));
            Assert.False(File.Exists(file + ".wav"));
        }

        [Fact]
        public void ExportContext_RefusesOtherCodecsAndDataBeforeInitialize()
        {
            using var context = new ExportContext(ExportType.MKV, Path.Combine(Path.GetTempPath(), "never.mkv"), 0.9f);
            Assert.Equal(ExportError.NotOpenContext, Assert.Throws<ExportException>(() => context.PushAudio(new byte[2], TimeSpan.Zero)).Error);
            Assert.Throws<ExportException>(() => context.Initialize(CodecType.Mjpeg));
            Assert.Equal("Context must be opened before appending data", ExportHelper.TranslateExportException(new ExportException(ExportError.NotOpenContext)));
        }
    }
}
