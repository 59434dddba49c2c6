/*
 * Plays recorded video for one channel by feeding the archive source's stream into a muxer and
 * serving playlists, subtitles and chunks from that muxer. Speed lives on the muxer, while play or
 * pause lives on the source. A change of position or direction restarts muxing and gives the
 * player a new ID; a change of speed alone is applied to the running muxer. When the source
 * reports the end of recordings, muxing stops.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Common.Annotations;
using Core;
using NetVideoServer;

namespace ServerLogic.VideoPlaying
{
    internal class ArchiveVideoPlayer : IArchiveVideoPlayer
    {
        public IVideoMuxer Muxer { get; }
        public IArchiveVideoSource VideoSource { get; }

        /// <summary>
        /// A 32-digit hex GUID in "N" format, replaced after every full parameter change, so
        /// lookups by the old ID stop finding this player.
        /// </summary>
        public string PlayerId { get; private set; }
        
        public int Direction { get; set; }
        public double Speed
        {
            get => Muxer.Speed;
            // Values are narrowed to float before they reach the muxer.
            set => Muxer.Speed = (float)value;
        }

        public IChannel Channel => VideoSource.Channel;

        public bool HasRecords => !VideoSource.RecordsEnded;
        
        
        
        public ArchiveVideoPlayer([NotNull] IVideoMuxer muxer, [NotNull] IArchiveVideoSource videoSource)
        {
            Muxer = muxer ?? throw new ArgumentNullException(nameof(muxer));

            // Only the concrete NetVideoServer archive source is accepted; any other
            // implementation throws ArgumentException with the parameter name as its message.
            if (videoSource == null)
                throw new ArgumentNullException(nameof(videoSource));
            else if (!(videoSource is NetVideoServer.ArchiveVideoSource))
                throw new ArgumentException(nameof(videoSource));
            VideoSource = videoSource;
            
            VideoSource.EndOfRecording += OnVideoSourceEndOfRecords;
            PlayerId = Guid.NewGuid().ToString("N");
        }

        private void OnVideoSourceEndOfRecords(object sender, EventArgs e)
        {
            Muxer.StopMuxing();
        }

        public bool ChannelMatch(IChannel channel)
        {
            return channel.ServerOwner == VideoSource.Channel.ServerOwner && channel.ChannelID == VideoSource.Channel.ChannelID;
        }

        public Task<IReadOnlyList<DateTime>> GetAvailableDates()
        {
            return VideoSource.GetAvailableDatesAsync();
        }

        public async Task SetParameters(ArchivePlayerParameters parameters, CancellationToken cancellationToken)
        {
            try
            {
                // A request with only Speed set, e.g. {Speed = 2}, changes the running muxer's
                // speed without touching the source or the ID. A request with Direction or
                // Position set, e.g. {Speed = 2, Position = p}, or with nothing set at all, takes
                // the full restart below.
                if (!parameters.Direction.HasValue && !parameters.Position.HasValue && parameters.Speed.HasValue)
                {
                    Muxer.Speed = (float)parameters.Speed.Value;
                }
                else
                {
                    // The source is reconfigured first, and then the previous muxing run is
                    // awaited to its end unless it was cancelled, so the restart below does not
                    // overlap it.
                    await VideoSource.SetParameters(parameters, cancellationToken).ConfigureAwait(false);

                    if (!Muxer.Completed.IsCanceled)
                        await Muxer.Completed.ConfigureAwait(false);

                    // The playlist is refreshed and the new speed applied before muxing restarts,
                    // so the first new chunk is produced at that speed.
                    Muxer.RefreshPlaylist();

                    if (parameters.Speed.HasValue)
                        Muxer.Speed = (float) parameters.Speed.Value;

                    Muxer.StartMuxing(VideoSource.VideoStream);
                    await Muxer.WaitFirstChunkAsync(PlaylistType.Archive, cancellationToken).ConfigureAwait(false);

                    // The ID changes only after the new run's first chunk is ready; if any earlier
                    // step throws, the old ID is kept.
                    PlayerId = Guid.NewGuid().ToString("N");
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        public void SetPlayPause(bool isPlayRequested)
        {
            // Resuming a paused source also calls Continue on the muxer; pausing only clears the
            // source's flag.
            if (!VideoSource.CanPlay && isPlayRequested)
                Muxer.Continue();
                
            VideoSource.CanPlay = isPlayRequested;
        }

        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            Muxer.StartMuxing(VideoSource.VideoStream);
            await Muxer.WaitFirstChunkAsync(PlaylistType.Archive, cancellationToken).ConfigureAwait(false);
        }

        public void Dispose()
        {
            // The end-of-recording handler is detached before the muxer is stopped and disposed,
            // and the source is disposed last.
            VideoSource.EndOfRecording -= OnVideoSourceEndOfRecords;
            Muxer.StopMuxing();
            Muxer.Dispose();
            VideoSource.Dispose();
        }

        public IPlaylist GetPlaylist(PlaylistType playlistType)
        {
            return Muxer.GetPlaylist(playlistType);
        }

        public IReadOnlyList<ISubtitle> GetSubtitles(PlaylistType playlistType)
        {
            return Muxer.GetSubtitles(playlistType);
        }

        /// <summary>
        /// Chunks always come from the archive playlist, whatever type GetPlaylist was called with.
        /// </summary>
        public IMediaChunk GetChunk(int index)
        {
            return Muxer.GetChunk(index, PlaylistType.Archive);
        }
    }
}
