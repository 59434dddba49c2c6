/*
 * Stored user account: identity, salted password hash, role, permissions and blocked flag, all
 * serialized by data contract. The explicit interface member exposes the concrete PermissionsInfo
 * to IUserInfo callers as IPermissionsInfo.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;
using Core.Services;

namespace Core.Config
{
    [Serializable]
    [DebuggerDisplay("{UserID}. {UserName}")]
    [DataContract(Namespace = "")]
    public class UserInfo: IUserInfo
    {
        [DataMember]
        public int UserID { get; set; }

        [DataMember]
        public string UserName { get; set; }

        [DataMember]
        public string PasswordHash { get; set; }

        [DataMember]
        public byte[] PasswordSalt { get; set; }

        [DataMember]
        public UserRole Role { get; set; }

        [DataMember]
        public PermissionsInfo Permissions { get; set; }

        [DataMember]
        public bool IsBlocked { get; set; }


        IPermissionsInfo IUserInfo.Permissions => Permissions;
    }
}
