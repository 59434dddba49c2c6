/*
 * Builds live players from raw sources with a playlist type, and archive players from archive
 * sources at a speed, both asynchronously and cancellably.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Core.Services
{
	public interface IVideoPlayersFactory
	{
		Task<IVideoPlayer> CreateVideoPlayerAsync(IRawVideoSource rawVideoSource, PlaylistType playlistType, CancellationToken cancellationToken);
		Task<IArchiveVideoPlayer> CreateArchivePlayerAsync(IArchiveVideoSource rawVideoSource, double speed, CancellationToken cancellationToken);
	}
}
