/*
 * Runs every registered discovery at once and forwards each found server to the caller's handler;
 * the list holds a single ServerDiscovery. Any failure, cancellation included, is logged as
 * critical and swallowed, so the returned task completes normally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Core.Logging;
using Core.Services;
using Microsoft.Extensions.Logging;

namespace ServerLogic
{
	internal class ServerDiscoveryProvider : IServerDiscoveryProvider
	{
		public IReadOnlyList<IServerDiscovery> Discoveries { get; }

		public TimeSpan DiscoveryTimeout { get; set; } = TimeSpan.FromSeconds(10);

		public ServerDiscoveryProvider()
		{
			Discoveries = new List<IServerDiscovery>
			{
				new ServerDiscovery()
			};
		}

		public async Task FindServersAsync(
			EventHandler<DiscoveredServerInfo> onServerDiscovered,
			CancellationToken cancellationTokenSource
			)
		{
			try
			{
				await Task.WhenAll(Discoveries.Select(async discovery =>
					{
						// The handler is subscribed before the run and removed in finally, so it
						// never stays attached after this call, even if discovery throws.
						discovery.ServerDiscovered += onServerDiscovered;
						try
						{
							await discovery.DiscoverAsync(DiscoveryTimeout, cancellationTokenSource)
								.ConfigureAwait(false);
						}
						finally
						{
							discovery.ServerDiscovered -= onServerDiscovered;
						}
					}));
			}
			catch (Exception e)
			{
				Logger.Log(e, LogLevel.Critical);
			}
		}
	}
}
