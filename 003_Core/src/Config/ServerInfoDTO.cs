/*
 * Plain-text counterpart of ServerInfo, with the password unencrypted; ServerInfo.FromDTO converts
 * it.
 */
using Common;

namespace Core.Config
{
    public class ServerInfoDTO : NotifyObject
    {
        public string TargetServerType { get; set; }
        public string ServerHost { get; set; }
        public uint? ServerPort { get; set; }
        public AuthInfoDTO AuthInfo { get; set; }

        public string ID { get; set; }
    }
}
