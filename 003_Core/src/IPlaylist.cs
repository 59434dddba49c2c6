/*
 * Playlist text together with the content type to serve it with.
 */
namespace Core
{
    public interface IPlaylist
    {
        string Content { get; }
        string ContentType { get; }
    }
}
