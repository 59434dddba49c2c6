/*
 * Common player surface: the channel being played, plus playlists and subtitles per type.
 * PlaylistType selects which variant the caller wants, including archive.
 */
using Common.Annotations;
using System;
using System.Collections.Generic;

namespace Core
{
    public enum PlaylistType
    {
        Short,
        Long,
        KeyFrameOnly,
        Archive
    }

    public interface IVideoPlayer : IDisposable
    {
        IChannel Channel { get; }

        IPlaylist GetPlaylist(PlaylistType playlistType);

        IReadOnlyList<ISubtitle> GetSubtitles(PlaylistType playlistType);
    }
}
