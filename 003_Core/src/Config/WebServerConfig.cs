/*
 * Root configuration object holding the servers and the users. The initializers give a constructed
 * instance empty collections, but data-contract deserialization skips initializers, so a member
 * missing from the input stays null.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Core.Config
{
    [Serializable]
    [DataContract(Namespace = "")]
    public class WebServerConfig
    {
        [DataMember]
        public List<ServerInfo> Servers { get; set; } = new List<ServerInfo>();

        [DataMember]
        public IReadOnlyList<UserInfo> Users { get; set; } = Array.Empty<UserInfo>();
    }
}
