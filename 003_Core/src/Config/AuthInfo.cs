/*
 * Immutable login and password pair that keeps the password in encrypted form. The constructor
 * throws on a blank login or a null password, so every constructed instance has both.
 */
using System;
using System.Diagnostics;
using System.Runtime.Serialization;

using Common.Annotations;

namespace Core.Config
{
    [Serializable]
    [DebuggerDisplay("{Login}:{Password}")]
    public class AuthInfo
    {
        [DataMember]
        public string Login { get; }

        [DataMember]
        public EncryptedString Password { get; }

        public AuthInfo([NotNull]string login, [NotNull]EncryptedString password)
        {
            if (string.IsNullOrWhiteSpace(login))
            {
                throw new ArgumentException(nameof(login));
            }

            Login = login;
            Password = password ?? throw new ArgumentNullException(nameof(password));
        }
    }
}
