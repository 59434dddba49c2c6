/*
 * Registry of muxers keyed by the string id that AddMuxer returns; chunk lookups by that id may
 * return null.
 */
using System;

using Common.Annotations;

namespace Core
{
    public interface IMuxersCollection : IDisposable
    {
        [NotNull]
        string AddMuxer([NotNull]IVideoMuxer muxer);

        [CanBeNull]
        IMediaChunk GetChunk([NotNull]string muxerID, int chunkID, PlaylistType playlistType);
    }
}
