/*
 * Stored server connection settings, with the credential held encrypted. FromDTO turns the
 * plain-text DTO into this form and encrypts the password on the way in.
 */
using System;
using System.Diagnostics;
using System.Linq.Expressions;
using System.Runtime.Serialization;

using Common;
using Common.Annotations;

namespace Core.Config
{
    [Serializable]
    [DataContract(Namespace = "")]
    [DebuggerDisplay("{TargetServerType}://{AuthInfo.Login}:{AuthInfo.Password}@{ServerHost}:{ServerPort}")]
    public class ServerInfo : NotifyObject, IServerInfo
    {
        [DataMember]
        public string TargetServerType { get; set; }

        [DataMember]
        public string ServerHost { get; set; }

        [DataMember]
        public uint? ServerPort { get; set; }

        [DataMember]
        public AuthInfo AuthInfo { get; set; }

        /// <summary>
        /// Has no DataMember, so ID is not part of the data-contract serialized form.
        /// </summary>
        [CanBeNull]
        public string ID { get; set; }

        /// <summary>
        /// dto and dto.AuthInfo must both be non-null. A blank login makes the AuthInfo constructor
        /// throw ArgumentException, and a null password makes the encryption throw.
        /// </summary>
        public static ServerInfo FromDTO(ServerInfoDTO dto)
        {
            return new ServerInfo()
            {
                TargetServerType = dto.TargetServerType,
                ServerHost = dto.ServerHost,
                ServerPort = dto.ServerPort,
                ID = dto.ID,
                AuthInfo = new AuthInfo(dto.AuthInfo.Login, EncryptedString.Create(dto.AuthInfo.Password)),
            };
        }
    }
}
