/*
 * Tracks server connections. Each server, whether from StartAsync or from Add, gets a connection
 * keeper, keyed by host and port, that starts and keeps its connection. Two lists share the class,
 * each under its own lock: _connections holds every known keeper, and _connectedServers holds only
 * servers restored and not lost since. The two connection event handlers maintain
 * _connectedServers and raise ServerConnected and ServerDisconnected; RemoveServer also raises
 * ServerDisconnected when it drops a server. Dispose unhooks every server and empties both lists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Common.Annotations;
using Core;
using Core.Config;
using Core.Logging;
using Core.Services;
using EventArgs = System.EventArgs;

namespace ServerLogic
{
	public class ServersController: IServersProvider
	{
		/// <summary>
		/// Changed only by the restored and lost handlers, RemoveServer and Dispose.
		/// GetConnectedServers reads it as a copy.
		/// </summary>
		private readonly List<IServer> _connectedServers = new List<IServer>();
		private readonly object _connectedServersLocker = new object();

		private readonly object _connectionsSyncRoot = new object();
		private readonly List<ServerConnectionKeeper> _connections = new List<ServerConnectionKeeper>();

		private readonly ServerConnectionReporter _reporter = new ServerConnectionReporter();

		private bool _isDisposed;
		/// <summary>
		/// Stored by StartAsync and given to every keeper created afterwards, including those made
		/// through Add. Before StartAsync it is None.
		/// </summary>
		private CancellationToken _lifetimeToken = CancellationToken.None;

		public event EventHandler<IServer> ServerConnected;
		public event EventHandler<IServer> ServerDisconnected;

		public Task StartAsync(
			IReadOnlyList<ServerInfo> servers,
			IReadOnlyList<IServerFactory> connectors,
			CancellationToken cancellationToken
			)
		{
			_lifetimeToken = cancellationToken;

			foreach (var serverInfo in servers)
			{
				// The first factory whose TargetServerType matches is used. A server with no
				// matching factory is logged and skipped.
				var factory = connectors.FirstOrDefault(x => x.TargetServerType == serverInfo.TargetServerType);
				if (factory == null)
				{
					_reporter.NoFactoryFor(serverInfo.TargetServerType);
					continue;
				}

				try
				{
					// The task is not awaited, so each server starts connecting without StartAsync
					// waiting for any of them to connect.
					var task = GetOrAddServer(factory, serverInfo);
				}
				catch (UnauthorizedAccessException)
				{
					// ignored
				}
				catch (VersionNotFoundException)
				{
					// ignored
				}
			}

			return Task.CompletedTask;
		}

		private async Task<IServer> GetOrAddServer(IServerFactory serverFactory, ServerInfo serverInfo)
		{
			IServer server;
			ServerConnectionKeeper connectionKeeper;

			lock (_connectionsSyncRoot)
			{
				// Lookup and insert share one lock, so two calls for the same host and port create
				// only one server. The second call returns the existing server without waiting for
				// its connection.
				connectionKeeper = _connections.FirstOrDefault(c => c.Server.Host == serverInfo.ServerHost && c.Server.Port == serverInfo.ServerPort);
				if (connectionKeeper != null)
				{
					return connectionKeeper.Server;
				}

				server = serverFactory.CreateServer(serverInfo);
				connectionKeeper = new ServerConnectionKeeper(server, new ServerConnectionReporter(), _lifetimeToken);
				_connections.Add(connectionKeeper);
			}

			// Handlers are hooked before the keeper starts, so a restore during startup still
			// reaches _connectedServers.
			server.ConnectionRestored += ServerOnConnectionRestored;
			server.ConnectionLost += ServerOnConnectionLost;

			await connectionKeeper.StartAndKeep().ConfigureAwait(false);

			// Only a disconnected server is checked; credential and version states raise typed
			// exceptions. Any other disconnected state returns the server as is.
			if (server.State.HasFlag(ServerState.Disconnected))
			{
				if (server.State.HasFlag(ServerState.ErrorInvalidCredentials))
					throw new UnauthorizedAccessException("Server was provided invalid credentials");

				if (server.State.HasFlag(ServerState.ErrorInvalidVersion))
					throw new VersionNotFoundException("Server version is forbidden");
			}

			return server;
		}

		public void RemoveServer(string host, uint? port)
		{
			lock (_connectionsSyncRoot)
			{
				// Matches on both host and port; an unknown pair does nothing.
				var connectionKeeper = _connections.FirstOrDefault(c => c.Server.Host == host && c.Server.Port == port);
				if (connectionKeeper != null)
				{
					RemoveServer(connectionKeeper);
				}
			}
		}

		private void RemoveServer(ServerConnectionKeeper connectionKeeper)
		{
			if (connectionKeeper == null) throw new ArgumentNullException(nameof(connectionKeeper));
			// The public overload holds _connectionsSyncRoot while calling this, and that lock
			// guards this removal.
			_connections.Remove(connectionKeeper);
			// The lost handler is removed below, so the server leaves the connected list here.
			lock (_connectedServersLocker)
				_connectedServers.Remove(connectionKeeper.Server);
			ServerDisconnected?.Invoke(this, connectionKeeper.Server);
			connectionKeeper.Server.ConnectionRestored -= ServerOnConnectionRestored;
			connectionKeeper.Server.ConnectionLost -= ServerOnConnectionLost;
			connectionKeeper.Dispose();
		}

		public IReadOnlyList<IServer> GetConnectedServers()
		{
			lock (_connectedServersLocker)
			{
				return new List<IServer>(_connectedServers);
			}
		}

		public IReadOnlyList<IServer> GetAllServers()
		{
			lock (_connectionsSyncRoot)
			{
				return _connections.Select(x => x.Server).ToList();
			}
		}

		#region IDisposable Support

		public void Dispose()
		{
			_isDisposed = true;

			// Cleared before the keepers are disposed. _isDisposed, set first, stops a late
			// restore from adding a server back.
			lock (_connectedServersLocker)
			{
				_connectedServers.Clear();
			}

			lock (_connectionsSyncRoot)
			{
				foreach (var connection in _connections)
				{
					var server = connection.Server;
					server.ConnectionRestored -= ServerOnConnectionRestored;
					server.ConnectionLost -= ServerOnConnectionLost;
					connection.Dispose();
				}

				_connections.Clear();
			}
		}

		#endregion

		private void ServerOnConnectionLost(object sender, EventArgs e)
		{
			// The event is raised while the lock is held, so subscribers run inside it and see the
			// list already updated.
			lock (_connectedServersLocker)
			{
				var server = (IServer) sender;
				Logger.Log($"server {server} connection lost");
				_connectedServers.Remove(server);
				ServerDisconnected?.Invoke(this, server);
			}
		}

		private void ServerOnConnectionRestored(object sender, EventArgs e)
		{
			lock (_connectedServersLocker)
			{
				if (_isDisposed)
				{
					return;
				}

				var server = (IServer) sender;
				Logger.Log($"server {server} connection restored");
				_connectedServers.Add(server);
				ServerConnected?.Invoke(this, server);
			}
		}

		/// <summary>
		/// Adds one server after startup. Unlike StartAsync it awaits GetOrAddServer, so its
		/// exceptions reach the caller, including the credential and version ones.
		/// </summary>
		public async Task Add(ServerInfo serverInfo, IReadOnlyList<IServerFactory> connectors)
		{
			var factory = connectors.FirstOrDefault(x => x.TargetServerType == serverInfo.TargetServerType);
			if (factory == null)
			{
				_reporter.NoFactoryFor(serverInfo.TargetServerType);
				return;
			}

			await GetOrAddServer(factory, serverInfo).ConfigureAwait(false);
		}
	}

	/// <summary>
	/// Logs connection outcomes: errors and closures at Error level, a successful connection at the
	/// default level.
	/// </summary>
	internal class ServerConnectionReporter
	{
		public void NoFactoryFor(string serverType)
		{
			Logger.Log("No factory for " + serverType, Microsoft.Extensions.Logging.LogLevel.Error);
		}

		public void ServerConnected(IServer server)
		{
			Logger.Log($"Server connected {server}");
		}

		public void ServerClosed(IServer server)
		{
			Logger.Log($"Server disconnected {server}", Microsoft.Extensions.Logging.LogLevel.Error);
		}

		public void ConnectionInvalidCredentials(IServer server)
		{
			Logger.Log($"Invalid credentials was provided to {server}", Microsoft.Extensions.Logging.LogLevel.Error);
		}
		public void ConnectionTimedOut(IServer server)
		{
			Logger.Log($"Server connection timed out {server}", Microsoft.Extensions.Logging.LogLevel.Error);
		}

		public void ConnectionError(IServer server, Exception exception)
		{
			Logger.Log(exception, $"Server connection unexpected error {server}", Microsoft.Extensions.Logging.LogLevel.Error);
		}
	}
}
