/*
 * Creates servers for the one server type named by TargetServerType.
 */
using Core.Config;

namespace Core
{
    public interface IServerFactory
    {
        string TargetServerType { get; }

        IServer CreateServer(ServerInfo serverInfo);
    }
}
