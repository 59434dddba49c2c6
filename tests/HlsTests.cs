/*
 * Runs the HLS endpoints end to end. Each test starts an AppHost serving on the port of a new
 * StandIn, looks channels up through IChannelsProvider, and requests playlists, chunks and
 * captions through the host's HTTP client. Playlist bodies are parsed for their relative chunk
 * URLs and media sequence number, and chunks are decoded as MPEG-TS with Media. Captions return
 * 404 until the channel's playlist has been requested, so they are asked for both before and
 * after. The last test converts messages to ChannelMessageDTO and back.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Core;
using Core.Messages;
using Core.Services;
using NetVideo.Codec;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    public class HlsTests
    {
        /// <summary>
        /// Chunk URLs in a playlist are relative and begin with "chunk?"; they are prefixed with
        /// /api/hls/ before being requested.
        /// </summary>
        private static string[] ChunkUrls(string playlist) => playlist.Split('\n').Where(l => l.StartsWith("chunk?")).ToArray();

        /// <summary>
        /// If the tag is absent the failed match yields an empty group, and int.Parse then throws.
        /// </summary>
        private static int MediaSequence(string playlist) => int.Parse(Regex.Match(playlist, @"#EXT-X-MEDIA-SEQUENCE:(\d+)").Groups[1].Value);

        /// <summary>
        /// The caller owns the returned host and disposes it; the provider comes from the host's
        /// services.
        /// </summary>
        private static async Task<(AppHost, IChannelsProvider)> StartAsync(StandIn standIn)
        {
            var app = new AppHost();
            await app.AddServerAsync(standIn.Port);
            return (app, app.Get<IChannelsProvider>());
        }

        [Fact]
        public async Task LivePlaylist_ListsMpegTsChunksOfTheChannelAndMovesOn()
        {
            using var standIn = new StandIn();
            var (app, channels) = await StartAsync(standIn);
            using var _ = app;
            var client = app.CreateClient();
            var src = channels.GetAllChannels().Single(c => c.ChannelID == 0).MarkerHash;

            var response = await client.GetAsync($"/api/hls/playlist?src={src}&stream=0");
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("application/vnd.apple.mpegurl", response.Content.Headers.ContentType.MediaType);
            var playlist = await response.Content.ReadAsStringAsync();
            var urls = ChunkUrls(playlist);
            Assert.True(urls.Length >= 2);
            // Every entry must name a muxer, a numeric chunk id and onlyKeyframes=false.
            Assert.All(urls, u => Assert.Matches(@"^chunk\?muxer=\w+&id=\d+&onlyKeyframes=false$", u));

            foreach (var url in urls)
            {
                var chunk = await client.GetAsync("/api/hls/" + url);
                Assert.Equal("video/MP2T", chunk.Content.Headers.ContentType.MediaType);
                var pts = Media.VideoPts(await chunk.Content.ReadAsByteArrayAsync());
                Assert.True(pts.Count >= 20);
                // Consecutive PTS values differ by 3600 ticks, which is 40 ms at 90 kHz, so frames
                // inside a chunk are evenly spaced.
                Assert.All(pts.Zip(pts.Skip(1), (a, b) => b - a), step => Assert.Equal(3600, step));
            }

            // Polls until a fresh playlist reports a higher media sequence, showing that old
            // chunks leave the window as new ones are cut.
            await Wait.UntilAsync(() => MediaSequence(client.GetStringAsync($"/api/hls/playlist?src={src}&stream=0").Result) > MediaSequence(playlist));
        }

        [Fact]
        public async Task PlaylistVariants_LongForIosKeyframesOnlyAndSubstream()
        {
            using var standIn = new StandIn();
            var (app, channels) = await StartAsync(standIn);
            using var _ = app;
            var client = app.CreateClient();
            var channel = channels.GetAllChannels().Single(c => c.ChannelID == 0);

            // An iPhone user agent gets the long playlist, in which at least one chunk lasts more
            // than 1.5 s.
            var iphone = new HttpRequestMessage(HttpMethod.Get, $"/api/hls/playlist?src={channel.MarkerHash}&stream=0");
            iphone.Headers.UserAgent.ParseAdd("Mozilla/5.0 (iPhone; CPU iPhone OS 17_0 like Mac OS X)");
            var longPlaylist = await (await client.SendAsync(iphone)).Content.ReadAsStringAsync();
            // EXTINF durations use a dot as decimal separator, so they are parsed with the
            // invariant culture.
            var durations = Regex.Matches(longPlaylist, @"#EXTINF:([\d.]+)").Select(m => double.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToList();
            Assert.True(durations.Count >= 3);
            Assert.Contains(durations, d => d > 1.5);

            var keyframes = await client.GetStringAsync($"/api/hls/playlist?src={channel.MarkerHash}&stream=0&onlyKeyframes=true");
            var keyframeUrls = ChunkUrls(keyframes);
            Assert.NotEmpty(keyframeUrls);
            Assert.All(keyframeUrls, u => Assert.EndsWith("onlyKeyframes=true", u));
            var keyframeChunk = Media.ReadTs(await client.GetByteArrayAsync("/api/hls/" + keyframeUrls[0]));
            // Every frame start on the video PID must carry the random-access flag.
            Assert.All(keyframeChunk.Where(p => p.Pid == 0x100 && p.UnitStart), p => Assert.True(p.RandomAccess));

            Assert.Equal(HttpStatusCode.OK, (await client.GetAsync($"/api/hls/playlist?src={channel.MarkerHash}&stream=1")).StatusCode);
            var players = app.Get<IVideoPlayersService>();
            // Main stream and substream of one channel are served by separate players; the
            // substream player was created by the stream=1 request.
            Assert.NotSame(players.GetPlayerByChannel(channel, false), players.GetPlayerByChannel(channel, true));
            Assert.NotNull(players.GetPlayerByChannel(channel, true));
        }

        [Fact]
        public async Task Captions_ErrorsAndIdlePlayers()
        {
            using var standIn = new StandIn();
            var (app, channels) = await StartAsync(standIn);
            using var _ = app;
            var client = app.CreateClient();
            var src = channels.GetAllChannels().Single(c => c.ChannelID == 1).MarkerHash;

            // No playlist has been requested for channel 1 yet, so no player exists and captions
            // are refused.
            var before = await client.GetAsync($"/api/hls/subtitles?src={src}&stream=0");
            Assert.Equal(HttpStatusCode.NotFound, before.StatusCode);
            Assert.Equal("Player not found", await before.Content.ReadAsStringAsync());

            // Requesting the playlist creates the player; its URLs are kept to check chunk lookup
            // after the player is gone.
            var urls = ChunkUrls(await client.GetStringAsync($"/api/hls/playlist?src={src}&stream=0"));
            var captions = JArray.Parse(await client.GetStringAsync($"/api/hls/subtitles?src={src}&stream=0"));
            Assert.NotEmpty(captions);
            foreach (var caption in captions)
            {
                // The caption text is the frame time in local time, so it must lie within a minute
                // of now.
                var shown = DateTime.ParseExact((string)caption["subtitle"], "dd.MM.yyyy HH:mm:ss", null);
                Assert.True((DateTime.Now - shown).Duration() < TimeSpan.FromMinutes(1));
                Assert.True((double)caption["duration"] > 0);
            }

            // Unknown source hashes and disabled channels give 400 with a text body, while unknown
            // muxers or chunk ids give 404.
            var unknown = await client.GetAsync("/api/hls/playlist?src=nothing&stream=0");
            Assert.Equal(HttpStatusCode.BadRequest, unknown.StatusCode);
            Assert.Equal("Invalid client request", await unknown.Content.ReadAsStringAsync());
            var disabled = await client.GetAsync($"/api/hls/playlist?src={channels.GetAllChannels().Single(c => c.ChannelID == 2).MarkerHash}&stream=0");
            Assert.Equal(HttpStatusCode.BadRequest, disabled.StatusCode);
            Assert.Equal("Channel disabled", await disabled.Content.ReadAsStringAsync());
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/hls/chunk?muxer=nothing&id=0&onlyKeyframes=false")).StatusCode);
            // Only the id in a real chunk URL is changed, so the muxer exists but the chunk does
            // not.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/hls/" + Regex.Replace(urls[0], @"id=\d+", "id=99999"))).StatusCode);

            // Nobody asks for the player again: after its 30 s lifetime it is destroyed.
            await Wait.UntilAsync(() => app.Get<IVideoPlayersService>().GetPlayerByChannel(channels.FindChannelByMarkerHash(src), false) == null, 45);
            // Once the player is destroyed, a chunk URL that worked before returns 404.
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync("/api/hls/" + urls[0])).StatusCode);
        }

        [Fact]
        public void ChannelMessageDto_CopiesVideoAndAudioBothWays()
        {
            var time = new DateTime(2026, 1, 2, 3, 4, 5);
            var video = new VideoMessage
            {
                ChannelID = 7, Timestamp = time, KeyFrameIdx = 3, SequenceID = 9, IsKeyFrame = true, IsSubstream = true,
                IsInvertedColors = true, HasAlarm = true, CodecType = "h264", Data = FrameDataFactory.FromBytes(new byte[] { 1, 2, 3 })
            };
            var audio = new AudioMessage
            {
                ChannelID = 7, Timestamp = time, SequenceID = 9, AudioCodecType = CodecType.Pcm, SampleRate = 8000,
                Data = FrameDataFactory.FromBytes(new byte[] { 4, 5 })
            };

            // Each constructor sets MessageType from the message kind; ToVideoMessage and
            // ToAudioMessage must restore every field and the payload bytes.
            var videoDto = new ChannelMessageDTO(video);
            var audioDto = new ChannelMessageDTO(audio);
            Assert.Equal(MessageType.Video, videoDto.MessageType);
            Assert.Equal(MessageType.Audio, audioDto.MessageType);

            var videoBack = videoDto.ToVideoMessage();
            Assert.Equal((7, time, 3, 9, true, true, true, true, "h264"),
                (videoBack.ChannelID, videoBack.Timestamp, videoBack.KeyFrameIdx, videoBack.SequenceID, videoBack.IsKeyFrame, videoBack.IsSubstream, videoBack.IsInvertedColors, videoBack.HasAlarm, videoBack.CodecType));
            var audioBack = audioDto.ToAudioMessage();
            Assert.Equal((7, time, 9, CodecType.Pcm, 8000), (audioBack.ChannelID, audioBack.Timestamp, audioBack.SequenceID, audioBack.AudioCodecType, audioBack.SampleRate));
            Assert.Equal(new byte[] { 1, 2, 3 }, Bytes(videoBack.Data));
            Assert.Equal(new byte[] { 4, 5 }, Bytes(audioBack.Data));
        }

        /// <summary>
        /// Serialises frame data through WriteTo into a memory buffer for comparison.
        /// </summary>
        private static byte[] Bytes(IFrameData data)
        {
            var stream = new MemoryStream();
            data.WriteTo(stream);
            return stream.ToArray();
        }
    }
}
