/*
 * Exercises the archive side from end to end: each test starts a StandIn, adds it to a fresh
 * AppHost through StartAsync and takes channel 0, then checks archive export, the MKV export task
 * and the archive player against the records near 02:00 today. Export results are polled through
 * GetProgress until Ready. Written files are inspected by starting the mkvmerge and mkvextract
 * command-line tools by name, so both have to be findable as programs. Every expected time is
 * built from Today, so file names and captions follow the local date.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core;
using Core.Services;
using Export;
using ServerLogic;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class ArchiveTests
    {
        /// <summary>
        /// Read once, when the class is first used, so all times in these tests share one date.
        /// </summary>
        private static readonly DateTime Today = DateTime.Today;

        private static async Task<(AppHost, IChannel)> StartAsync(StandIn standIn)
        {
            var app = new AppHost();
            await app.AddServerAsync(standIn.Port);
            return (app, app.Get<IChannelsProvider>().GetAllChannels().Single(c => c.ChannelID == 0));
        }

        /// <summary>
        /// Waits until the export reports Ready with a non-negative Progress, then reads the
        /// progress once more so the status it returns is the final one.
        /// </summary>
        private static async Task<IExportProgressModel> FinishAsync(IArchiveExportService export, string id)
        {
            // Reading Progress keeps the export alive.
            await Wait.UntilAsync(() => export.GetProgress(id).Progress >= 0 && export.GetProgress(id).Ready, 120);
            return export.GetProgress(id);
        }

        /// <summary>
        /// mkvmerge -J prints the file's identification as JSON. All of standard output is read
        /// before WaitForExit, so the process is not left blocked on a full pipe, and the path is
        /// quoted so a name with spaces passes as one argument.
        /// </summary>
        public static JObject MkvInfo(string path)
        {
            var process = Process.Start(new ProcessStartInfo("mkvmerge", $"-J \"{path}\"") { RedirectStandardOutput = true });
            var json = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return JObject.Parse(json);
        }

        [Fact]
        public async Task ArchiveExport_WritesMkvWithVideoAudioAndSubtitlesAndShortensTheGap()
        {
            using var standIn = new StandIn();
            var (app, channel) = await StartAsync(standIn);
            using var _ = app;
            var export = app.Get<IArchiveExportService>();

            // Asks for 02:00:10 to 02:01:50 today; the returned id names this export in every
            // later call.
            var id = await export.ExportArchive(channel, Today.AddHours(2).AddSeconds(10), Today.AddHours(2).AddSeconds(110), CancellationToken.None);
            var progress = await FinishAsync(export, id);

            Assert.Equal(ExportProgressStatus.Success, progress.Status);
            Assert.Equal(100, progress.Progress);
            var path = export.GetExportedFilePath(id);
            // The name holds the date as yyyy.MM.dd and the start and end times as HH-mm-ss joined
            // by a dash, in a netvideo folder under the temp path.
            Assert.Equal(Path.Combine(Path.GetTempPath(), "netvideo", $"Экспорт Entrance {Today:yyyy.MM.dd} 02-00-10-02-01-50.mkv"), path);
            var info = MkvInfo(path);
            // Each track in the report becomes a (type, codec) pair, so the checks below find a
            // track wherever it is in the list.
            var tracks = info["tracks"].Select(t => ((string)t["type"], (string)t["codec"])).ToList();
            Assert.Contains(("video", "AVC/H.264/MPEG-4p10"), tracks);
            Assert.Contains(("audio", "PCM"), tracks);
            Assert.Contains(("subtitles", "SubRip/SRT"), tracks);
            // 02:00:10-02:01:00 and 02:01:30-02:01:50, with the 30 s gap shortened to one second.
            Assert.InRange((long)info["container"]["properties"]["duration"] / 1e9, 69, 73);

            // After DeleteFile the file is gone and the export no longer gives a path.
            export.DeleteFile(id);
            Assert.False(File.Exists(path));
            Assert.Null(export.GetExportedFilePath(id));

            // A span past the end of the records keeps every frame up to the end (02:02:30).
            var tail = await export.ExportArchive(channel, Today.AddHours(2).AddSeconds(140), Today.AddHours(2).AddSeconds(170), CancellationToken.None);
            Assert.Equal(ExportProgressStatus.Success, (await FinishAsync(export, tail)).Status);
            Assert.InRange((long)MkvInfo(export.GetExportedFilePath(tail))["container"]["properties"]["duration"] / 1e9, 9.9, 10.1);
        }
    
        [Fact]
        public async Task ArchiveExport_ReportsNoRecordsCancellationAndDisconnection()
        {
            // Not in a using: the test disposes it partway through, to drop the connection while
            // an export runs.
            var standIn = new StandIn();
            var (app, channel) = await StartAsync(standIn);
            using var _ = app;
            var export = app.Get<IArchiveExportService>();

            // 05:00 to 05:01 holds no records, so the export ends with NoRecordsError and leaves
            // no file.
            var empty = await export.ExportArchive(channel, Today.AddHours(5), Today.AddHours(5).AddMinutes(1), CancellationToken.None);
            Assert.Equal(ExportProgressStatus.NoRecordsError, (await FinishAsync(export, empty)).Status);
            Assert.Null(export.GetExportedFilePath(empty));

            var cancelled = await export.ExportArchive(channel, Today.AddHours(2), Today.AddHours(2).AddMinutes(2), CancellationToken.None);
            // Waiting for progress above 3 makes sure the export is running before it is
            // cancelled; CancelExport then returns true.
            await Wait.UntilAsync(() => export.GetProgress(cancelled).Progress > 3);
            Assert.True(export.CancelExport(cancelled));
            Assert.Equal(ExportProgressStatus.Cancelled, (await FinishAsync(export, cancelled)).Status);
            Assert.Null(export.GetExportedFilePath(cancelled));

            // A start later than the end ends as UnknownError.
            var invalid = await export.ExportArchive(channel, Today.AddHours(2).AddMinutes(1), Today.AddHours(2), CancellationToken.None);
            Assert.Equal(ExportProgressStatus.UnknownError, (await FinishAsync(export, invalid)).Status);

            // The caller's token stops the export too.
            using (var abort = new CancellationTokenSource())
            {
                // The token is cancelled only after ExportArchive has returned, so this checks
                // that the running export still watches it.
                var aborted = await export.ExportArchive(channel, Today.AddHours(2), Today.AddHours(2).AddMinutes(2), abort.Token);
                abort.Cancel();
                Assert.Equal(ExportProgressStatus.Cancelled, (await FinishAsync(export, aborted)).Status);
            }

            var dropped = await export.ExportArchive(channel, Today.AddHours(2), Today.AddHours(2).AddMinutes(2), CancellationToken.None);
            await Wait.UntilAsync(() => export.GetProgress(dropped).Progress > 3);
            standIn.Dispose();
            // The export ends instead of waiting for frames that can't come.
            Assert.NotEqual(ExportProgressStatus.Awaiting, (await FinishAsync(export, dropped)).Status);
        }

        [Fact]
        public async Task MkvExportTask_MergesVideoAndSubtitlesWithMkvMerge()
        {
            using var standIn = new StandIn();
            var (app, channel) = await StartAsync(standIn);
            using var _ = app;
            var provider = app.Get<IExportTaskProvider>();
            // A new, empty folder, so the check at the end sees only what the task wrote.
            var folder = Directory.CreateTempSubdirectory("mkv-export").FullName;
            var start = Today.AddHours(2).AddSeconds(50);
            var end = Today.AddHours(2).AddSeconds(100);

            var source = await channel.GetArchiveVideoSource(CancellationToken.None);
            var adapter = new ArchiveSourceExportAdapter(source);
            // The archive source is positioned at start and the adapter started before the task
            // receives the adapter as its VideoSource.
            await source.StartSource(start);
            await adapter.Start(CancellationToken.None);
            var info = new ExportTaskInfo { VideoSource = adapter, StartTime = start, EndTime = end, FilePath = folder, FileName = "clip" };

            Assert.True(provider.ValidateInfo(info, out var none));
            // Swapped start and end plus a folder that was never created give two errors.
            var wrong = new ExportTaskInfo { VideoSource = adapter, StartTime = end, EndTime = start, FilePath = Path.Combine(folder, "missing") };
            Assert.False(provider.ValidateInfo(wrong, out var errors));
            Assert.Equal(2, errors.Length);

            using (var task = provider.CreateMkvExportTask(info))
            {
                var result = Assert.IsType<SuccessExportTaskResult>(await task.Start(new Progress<double>(), CancellationToken.None));
                Assert.Equal(Path.Combine(folder, "clip.mkv"), result.File.FullName);
                var info2 = MkvInfo(result.File.FullName);
                var types = info2["tracks"].Select(t => (string)t["type"]).ToList();
                // Exactly a video track then a subtitle track, with no audio, unlike the archive
                // export above.
                Assert.Equal(new[] { "video", "subtitles" }, types);
                // 10 s before the gap, one second for it, 10 s after.
                Assert.InRange((long)info2["container"]["properties"]["duration"] / 1e9, 19, 23);

                var srt = Path.Combine(folder, "clip.srt.out");
                var timestamps = Path.Combine(folder, "clip.timestamps.out");
                // Track ids follow the order checked above: track 1 (subtitles) is extracted as
                // SRT, and track 0 (video) gives its timestamps in v2 format.
                Process.Start("mkvextract", $"\"{result.File.FullName}\" tracks 1:\"{srt}\" timestamps_v2 0:\"{timestamps}\"").WaitForExit();
                // Every frame of 02:00:50-02:01:00 and 02:01:30-02:01:40 is in the file (the list
                // has a header line and ends with the end of the last frame).
                Assert.Equal(501, File.ReadAllLines(timestamps).Length - 2);
                // The first caption shows the first second.
                Assert.Equal(start.ToString("F"), File.ReadAllLines(srt)[3].TrimStart('\uFEFF'));
                File.Delete(srt);
                File.Delete(timestamps);
            }

            // Only the mkv remains: the extracted files were deleted above and disposing the task
            // left nothing else in the folder.
            Assert.Equal(new[] { "clip.mkv" }, Directory.GetFiles(folder).Select(Path.GetFileName));
        }

        [Fact]
        public async Task ArchivePlayer_PlaysSeeksChangesSpeedAndPauses()
        {
            using var standIn = new StandIn();
            var (app, channel) = await StartAsync(standIn);
            using var _ = app;
            var players = app.Get<IVideoPlayersService>();
            var client = app.CreateClient();

            // The player starts at 02:00:05 at normal speed and can be looked up again by its
            // PlayerId.
            var player = await players.GetOrCreateArchivePlayerAsync(channel, new ArchivePlayerParameters { Position = Today.AddHours(2).AddSeconds(5), Speed = 1 }, CancellationToken.None);
            Assert.Same(player, players.GetArchivePlayerById(player.PlayerId));
            // Only today has records, so today is the only available date.
            Assert.Equal(new[] { Today }, await player.GetAvailableDates());

            // Only the playlist lines that start with chunk? are chunk addresses; at least three
            // are needed.
            var urls = player.GetPlaylist(PlaylistType.Archive).Content.Split('\n').Where(l => l.StartsWith("chunk?")).ToList();
            Assert.True(urls.Count >= 3);
            // Each chunk fetched over HTTP must match, byte for byte, the chunk read directly by
            // the id taken from its id= parameter, and must hold at least one video timestamp.
            foreach (var url in urls)
            {
                var viaHttp = await client.GetByteArrayAsync("/api/hls/" + url);
                var id = int.Parse(System.Text.RegularExpressions.Regex.Match(url, @"id=(\d+)").Groups[1].Value);
                var direct = new MemoryStream();
                player.GetChunk(id).GetStream().CopyTo(direct);
                Assert.Equal(direct.ToArray(), viaHttp);
                Assert.NotEmpty(Media.VideoPts(viaHttp));
            }
            // The first caption, one frame long, shows the second before the first frame.
            string FirstCaption() => player.GetSubtitles(PlaylistType.Archive).First(c => c.Duration > 0.1).Subtitle;
            Assert.Equal(Today.AddHours(2).AddSeconds(5).ToString("dd.MM.yyyy HH:mm:ss"), FirstCaption());

            // Parses the last caption's time, waits the given wall-clock seconds, checks that the
            // lookup still returns the player, and returns how far the caption time moved.
            async Task<double> RecordedSecondsPlayedIn(double seconds)
            {
                DateTime Last() => DateTime.ParseExact(player.GetSubtitles(PlaylistType.Archive).Last().Subtitle, "dd.MM.yyyy HH:mm:ss", null);
                var before = Last();
                await Task.Delay(TimeSpan.FromSeconds(seconds));
                // A player nobody asks for expires after 30 s.
                Assert.Same(player, players.GetArchivePlayerById(player.PlayerId));
                return (Last() - before).TotalSeconds;
            }

            var normal = await RecordedSecondsPlayedIn(5);
            // A half-second pause comes before the next measurement starts.
            await player.SetParameters(new ArchivePlayerParameters { Speed = 4 }, CancellationToken.None);
            await Task.Delay(500);
            var fast = await RecordedSecondsPlayedIn(5);
            // Captions move on a chunk (3 s of recording) at a time: about 5 s at speed 1, 20 s at speed 4.
            Assert.InRange(normal, 2, 8);
            Assert.InRange(fast, 14, 26);

            // SetPlayPause(false) pauses; after 1.5 s the last caption must stay still for 3 s,
            // and SetPlayPause(true) must get it moving again.
            player.SetPlayPause(false);
            await Task.Delay(1500);
            Assert.Equal(0, await RecordedSecondsPlayedIn(3));
            player.SetPlayPause(true);
            Assert.True(await RecordedSecondsPlayedIn(4) > 0);

            // A seek that can't be applied is reported.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => player.SetParameters(new ArchivePlayerParameters { Position = Today.AddHours(2) }, new CancellationToken(true)));

            var firstId = player.PlayerId;
            // A seek to 02:01:40 gives the player a new PlayerId, and the first caption now shows
            // the new position.
            await player.SetParameters(new ArchivePlayerParameters { Position = Today.AddHours(2).AddSeconds(100) }, CancellationToken.None);
            Assert.NotEqual(firstId, player.PlayerId);
            Assert.Equal(Today.AddHours(2).AddSeconds(100).ToString("dd.MM.yyyy HH:mm:ss"), FirstCaption());

            // Channel 2 is expected to be disabled, so asking for its archive player throws
            // ChannelDisabledException.
            var disabled = app.Get<IChannelsProvider>().GetAllChannels().Single(c => c.ChannelID == 2);
            await Assert.ThrowsAsync<ChannelDisabledException>(() => players.GetOrCreateArchivePlayerAsync(disabled, new ArchivePlayerParameters(), CancellationToken.None));
        }
    }
}
