/*
 * Tracks video player lifetimes, which can be created, reset or forgotten, and raises an event
 * when one expires.
 */
using System;

namespace Core.Services
{
	public interface IVideoPlayersLifeTimesService : IDisposable
	{
		event EventHandler<IVideoPlayer> PlayerLifeTimeExpired;

		void CreateLifeTime(IVideoPlayer player);
		void ResetLifeTime(IVideoPlayer player);
		void Forget(IVideoPlayer player);
	}
}
