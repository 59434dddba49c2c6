/*
 * Tracks known servers, listing all of them or only the connected ones, and raises events when one
 * connects or disconnects.
 */
using System;
using System.Collections.Generic;

namespace Core.Services
{
    public interface IServersProvider : IDisposable
    {
        event EventHandler<IServer> ServerConnected;
        event EventHandler<IServer> ServerDisconnected;

        IReadOnlyList<IServer> GetConnectedServers();
        IReadOnlyList<IServer> GetAllServers();
    }
}
