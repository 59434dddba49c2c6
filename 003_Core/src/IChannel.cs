/*
 * One camera channel of a server, identified by id, name, hierarchy, and a marker with its hash.
 * It hands out two raw video sources and one archive source asynchronously, and raises events when
 * its connection drops or returns.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Core
{
    public interface IChannel : IDisposable
    {
        event EventHandler ChannelDisconnected;
        event EventHandler ChannelConnected;

        IServer ServerOwner { get; }

        bool IsHidden { get; }

        bool IsEnabled { get; }

        int ChannelID { get; }
        string Name { get; }
        string Hierarchy { get; }
        string Marker { get; }
        string MarkerHash { get; }

        Task<IRawVideoSource> GetVideoSource1Async(CancellationToken cancellationToken);

        Task<IRawVideoSource> GetVideoSource2Async(CancellationToken cancellationToken);

        Task<IArchiveVideoSource> GetArchiveVideoSource(CancellationToken cancellationToken);
    }
}
