/*
 * Holds the services the server runs on and starts it. RunAsync reads the configuration and hands
 * its server list to the connector, then returns the connector's task to the caller. The channel
 * and video-player services are exposed for other code to read.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Annotations;
using Core.Config;
using Core.Logging;
using Core.Services;
using Export;
using EventArgs = System.EventArgs;

namespace ServerLogic
{
	public class ServerCore: IDisposable
	{
		[NotNull]
		private IConfigProvider ConfigProvider { get; }

		[NotNull]
		private AllServersConnector AllServersConnector { get; }

		[NotNull]
		public IChannelsProvider ChannelsProvider { get; }

		[NotNull]
		public IVideoPlayersService VideoPlayersService { get; }


		public ServerCore(
			[NotNull] IConfigProvider configProvider,
			[NotNull] AllServersConnector allServersConnector, 
			[NotNull] IChannelsProvider channelsProvider, 
			[NotNull] IVideoPlayersService videoPlayersService
			)
		{
			ConfigProvider = configProvider ?? throw new ArgumentNullException(nameof(configProvider));
			AllServersConnector = allServersConnector ?? throw new ArgumentNullException(nameof(allServersConnector));
			ChannelsProvider = channelsProvider ?? throw new ArgumentNullException(nameof(channelsProvider));
			VideoPlayersService = videoPlayersService ?? throw new ArgumentNullException(nameof(videoPlayersService));
		}

		/// <summary>
		/// GetConfig is called on each run rather than once in the constructor. The token goes
		/// unchanged to the connector, which owns the returned task.
		/// </summary>
		public Task RunAsync(CancellationToken cancellationToken)
		{
			var config = ConfigProvider.GetConfig();
			Logger.Log("connecting to servers...");
			return AllServersConnector.ConnectServersAsync(config.Servers, cancellationToken);
		}

		#region IDisposable Support

		public void Dispose()
		{
		}

		#endregion
	}
}
