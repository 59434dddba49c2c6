/*
 * Entry object for the server logic. PostInit must run first: it initializes the logger, forces
 * the configuration to load and resolves ServerCore. StartAsync and Dispose then use that
 * ServerCore.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Common.Annotations;
using Core;
using Core.Logging;
using Core.Services;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ServerLogic
{
	// ReSharper disable once UnusedType.Global
	public class ServerLogicRoot : IDisposable
	{
		private ServerCore _serverCore;

		#region IDisposable Support

		public void Dispose()
		{
			_serverCore.Dispose();
		}

		#endregion

		[UsedImplicitly]
		public void PostInit(IServiceProvider serviceProvider)
		{
			// The logger is set up before anything logs, since the Log calls below go through it.
			Logger.Initialize(serviceProvider.GetService<ILoggerFactory>().CreateLogger(@"main"));
			Logger.Log(@"Configure services...");
			// ensure it configured
			serviceProvider.GetRequiredService<IConfigProvider>().GetConfig();

			_serverCore = serviceProvider.GetService<ServerCore>();
		}

		[UsedImplicitly]
		public Task StartAsync(CancellationToken cancellationToken)
		{
			Logger.Log(@"root server call async...");
			return _serverCore.RunAsync(cancellationToken);
		}
	}
}
