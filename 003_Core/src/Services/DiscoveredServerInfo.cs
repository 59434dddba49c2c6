/*
 * Server description reported by discovery: type, host, optional port and id.
 */
using Core.Config;

namespace Core.Services
{
    public class DiscoveredServerInfo : IServerInfo
    {
        public string TargetServerType { get; set; }
        public string ServerHost { get; set; }
        public uint? ServerPort { get; set; }

        public string Id { get; set; }
    }
}
