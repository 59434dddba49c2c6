/*
 * Manages live and archive video players per channel: gets or creates them asynchronously, looks
 * them up, keeps them alive and destroys them.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Core.Services
{
	public interface IVideoPlayersService : IDisposable
	{
		Task<IVideoPlayer> GetOrCreatePlayerAsync(IChannel channel, bool substream, PlaylistType playlistType, CancellationToken cancellationToken);

		Task<IArchiveVideoPlayer> GetOrCreateArchivePlayerAsync(IChannel channel, ArchivePlayerParameters parameters, CancellationToken cancellationToken);

		void KeepAlive(IVideoPlayer player);

		/// <summary>
		/// Live players are found by channel and substream flag, archive players by a string id.
		/// </summary>
		IVideoPlayer GetPlayerByChannel(IChannel channel, bool substream);

		IArchiveVideoPlayer GetArchivePlayerById(string playerId);

		void DestroyIfExists(IVideoPlayer videoPlayer);
	}
}
