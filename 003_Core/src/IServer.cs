/*
 * Connection to one video server. ConnectAsync reports success and whether a failure is permanent,
 * State holds flag values, and Channels lists the server's cameras. Events signal connection loss,
 * restore, close and changes to the channel list.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NetVideo;

namespace Core
{
    public interface IServer : IDisposable
    {
        event EventHandler Closed;
        event EventHandler ConnectionLost;
        event EventHandler ConnectionRestored;
        event EventHandler ChannelsChanged;

        ServerState State { get; }

        IReadOnlyList<IChannel> Channels { get; }

        string Host { get; }
        uint? Port { get; }
        string Name { get; }
        string Id { get; }
        NetVideoServer NetVideoServer { get; }

        Task<ConnectResult> ConnectAsync(CancellationToken cancellationToken);
        void Close();
    }
}
