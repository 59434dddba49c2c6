/*
 * Serves HLS playback over anonymous HTTP. A playlist request resolves a channel from its marker
 * hash, gets or creates a player for it and returns that player's playlist. Chunk requests go
 * straight to the muxers collection by muxer name and id. All three routes pick a playlist type
 * through isIOS, and playlist and chunk also use the keyframe flag, so a chunk request must carry
 * the same flag and User-Agent as its playlist to reach the same media type. Subtitles only look
 * up an existing player and never create one.
 */
using System.Threading.Tasks;
using Common.Annotations;
using Core;
using Core.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;

namespace App.Controllers {
    [ApiController]
    [AllowAnonymous]
    [Route("api/hls")]
    public class HlsController : ControllerBase {
        private IChannelsProvider ChannelsProvider { get; }
        private IVideoPlayersService VideoPlayersService { get; }
        private IMuxersCollection MuxersCollection { get; }

        public HlsController(
            [NotNull] IChannelsProvider channelsProvider,
            [NotNull] IVideoPlayersService videoPlayersService,
            [NotNull] IMuxersCollection muxersCollection
        ) {
            ChannelsProvider = channelsProvider ?? throw new System.ArgumentNullException(nameof(channelsProvider));
            VideoPlayersService = videoPlayersService ?? throw new System.ArgumentNullException(nameof(videoPlayersService));
            MuxersCollection = muxersCollection ?? throw new System.ArgumentNullException(nameof(muxersCollection));
        }

        [PublicAPI]
        [HttpGet("playlist")]
        [ProducesResponseType(400)]
        [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
        public async Task<IActionResult> Playlist(string src, int stream, bool onlyKeyframes) {
            var channel = ChannelsProvider.FindChannelByMarkerHash(src);
            if (channel == null)
                return BadRequest("Invalid client request");

            // Keyframe-only requests always get the KeyFrameOnly playlist, whatever the device;
            // otherwise iPhone and iPad get the Long playlist and everything else gets the Short
            // one.
            var playlistTypeNeeded = onlyKeyframes
                ? PlaylistType.KeyFrameOnly
                : isIOS() ? PlaylistType.Long : PlaylistType.Short;

            // Stream 0 selects video; any other value, negative ones too, selects audio.
            var isAudio = stream != 0;
            IVideoPlayer player;

            try {
                // The request-aborted token is handed to player creation; ChannelDisabledException
                // maps to 400 and any other exception to a bare 500 with no body.
                player = await VideoPlayersService.GetOrCreatePlayerAsync(channel, isAudio, playlistTypeNeeded, HttpContext.RequestAborted).ConfigureAwait(false);
            } catch (ChannelDisabledException) {
                return BadRequest("Channel disabled");
            } catch (System.Exception) {
                return StatusCode(500);
            }
            var playlist = player.GetPlaylist(playlistTypeNeeded);

            return new PlaylistResult(playlist);
        }

        [PublicAPI]
        [HttpGet("chunk")]
        [ResponseCache(NoStore = true, Location = ResponseCacheLocation.None)]
        public IActionResult Chunk(string muxer, int id, bool onlyKeyframes) {
            // Same selection as in Playlist, so for example onlyKeyframes=false from an iPad gives
            // Long, and the chunk is fetched for the matching media type.
            var mediaType = onlyKeyframes
                ? PlaylistType.KeyFrameOnly
                : isIOS() ? PlaylistType.Long : PlaylistType.Short;

            var chunk = MuxersCollection.GetChunk(muxer, id, mediaType);
            if (chunk == null)
                return NotFound();

            return new ChunkResult(chunk);
        }

        [HttpGet("subtitles")]
        public IActionResult Subtitles(string src, int stream) {
            var channel = ChannelsProvider.FindChannelByMarkerHash(src);
            if (channel == null)
                return BadRequest("Invalid client request");

            // There is no keyframe option here: Long for iPhone or iPad, Short otherwise.
            var playlistType = isIOS() ? PlaylistType.Long : PlaylistType.Short;

            var isAudio = stream != 0;
            // Returns null rather than creating a player when none exists yet, which yields 404.
            var player = VideoPlayersService.GetPlayerByChannel(channel, isAudio);
            if (player == null)
                return NotFound("Player not found");

            var list = player.GetSubtitles(playlistType);

            return Ok(list);
        }


        private bool isIOS() {
            try {
                // A missing header yields an empty string, so the check returns false; Contains is
                // ordinal and case-sensitive.
                string userAgent = HttpContext.Request.Headers["User-Agent"].ToString();
                return (userAgent.Contains("iPhone") || userAgent.Contains("iPad"));
            } catch {
                // Any failure reading the header, for example with no HttpContext, falls back to
                // treating the client as iOS.
                return true;
            }
        }
    }
}
