/*
 * Registers the server logic with the dependency-injection container and supplies the one
 * discovery source used to find servers. Every service is added as a singleton, so each resolved
 * interface maps to one shared instance for the container's lifetime. ServerDiscovery wraps a
 * NetVideo discovery run and turns each server it finds into a DiscoveredServerInfo raised through
 * its ServerDiscovered event.
 */
using System;
using Common.Annotations;
using Core;
using Export;
using Microsoft.Extensions.DependencyInjection;
using ServerLogic.Config;
using Core.Services;

namespace ServerLogic
{
	// ReSharper disable once UnusedType.Global
	[UsedImplicitly]
	public class ServerCoreModule : IServicesModule
	{
		public void RegisterServices(IServiceCollection serviceCollection)
		{
			// Built here rather than by the container so the same object can be registered twice
			// below; resolving IServersProvider and resolving ServersController both yield this
			// instance.
			var serversController = new ServersController();

			serviceCollection.AddSingleton<IConfigProvider, JsonFileConfigProvider>();
			serviceCollection.AddSingleton<IChannelsProvider, ChannelsProvider>();
			serviceCollection.AddSingleton<IArchiveExportService, ArchiveExportService>();
			serviceCollection.AddSingleton<IExportTaskProvider, ExportTaskProvider>();
			serviceCollection.AddSingleton<IServerDiscovery, ServerDiscovery>();
			serviceCollection.AddSingleton<IServerDiscoveryProvider, ServerDiscoveryProvider>();
			serviceCollection.AddSingleton<IUserChannelsProvider, UserChannelsProvider>();
			serviceCollection.AddSingleton<IServersProvider>(serversController);
			serviceCollection.AddSingleton(serversController);
			serviceCollection.AddSingleton<IUserService, UserService>();
			serviceCollection.AddSingleton<IVideoPlayersFactory, VideoPlayersFactory>();
			serviceCollection.AddSingleton<IVideoPlayersService, VideoPlayerService>();
			serviceCollection.AddSingleton<IVideoPlayersLifeTimesService, VideoPlayersLifeTimesService>();
			serviceCollection.AddSingleton<AllServersConnector>();
			serviceCollection.AddSingleton<ServerCore>();
			serviceCollection.AddSingleton<IHasher, Pbkdf2Hasher>();
		}
	}

	internal class ServerDiscovery: IServerDiscovery
	{
		#region Implementation of IServerDiscovery

		public event EventHandler<DiscoveredServerInfo> ServerDiscovered;

		/// <summary>
		/// Each call creates a fresh NetVideo discovery with one retry and discoveryTime as its
		/// window; found servers arrive through OnServerDiscovered.
		/// </summary>
		public System.Threading.Tasks.Task DiscoverAsync(TimeSpan discoveryTime, System.Threading.CancellationToken cancellationToken)
		{
			var serverDiscovery = new NetVideo.Discovery.NetVideoServerDiscovery();

			var settings = new NetVideo.Discovery.ServerDiscoverySettings
			{
				DiscoverTime = discoveryTime,
				OnServerDiscovered = OnServerDiscovered,
				RetryCount = 1
			};

			return serverDiscovery.DiscoverAsync(settings, cancellationToken);
		}

		private void OnServerDiscovered(NetVideo.Discovery.DiscoveredServer discoveredServer)
		{
			var discoveredServerHost = discoveredServer.Host;
			var discoveredServerPort = discoveredServer.Port;
			var discoveredServerINN = discoveredServer.INN;

			// The NetVideo port is cast to uint, and the "netvideo" tag is what ServersController
			// matches factories on through TargetServerType.
			var eventArgs = new DiscoveredServerInfo
			{
				TargetServerType = "netvideo",
				ServerHost = discoveredServerHost,
				ServerPort = (uint)discoveredServerPort,
				Id = discoveredServerINN
			};

			ServerDiscovered?.Invoke(this, eventArgs);
		}

		#endregion
	}
}
