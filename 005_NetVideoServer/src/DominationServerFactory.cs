/*
 * Builds a DominationServer for a netvideo server entry from its configured host, port and login.
 */
using System;
using Core;
using Core.Config;

namespace NetVideoServer
{
    internal class DominationServerFactory : IServerFactory
    {
        private const ushort DefaultPort = 7000;

        public IServer CreateServer(ServerInfo serverInfo)
        {
            string host = serverInfo.ServerHost;
            // A missing port falls back to 7000.
            ushort port = (ushort)(serverInfo.ServerPort ?? DefaultPort);
            var nvServer = new NetVideo.NetVideoServer(host, port);

            AuthInfo authInfo = serverInfo.AuthInfo;
            // Any failure while decrypting the password or applying the credentials is rethrown as
            // an ArgumentException, with the original kept as the inner exception.
            try
            {
                nvServer.SetCredentials(authInfo.Login, authInfo.Password.Decrypt());
            }
            catch (Exception e)
            {
                throw new ArgumentException("serverInfo", e);
            }

            return new DominationServer(nvServer);
        }

        public string TargetServerType { get; } = ServerType;

        public const string ServerType = "netvideo";
    }
}
