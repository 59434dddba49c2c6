/*
 * Mutable plain-text login and password pair. The parameterless constructor starts both as empty
 * strings rather than null, while the other constructor stores whatever it is given.
 */
using System.Diagnostics;

namespace Core.Config
{
    [DebuggerDisplay("{Login}:{Password}")]
    public class AuthInfoDTO
    {
        public string Login { get; set; }
        public string Password { get; set; }

        public AuthInfoDTO()
        {
            Login = "";
            Password = "";
        }

        public AuthInfoDTO(string login, string password)
        {
            Login = login;
            Password = password;
        }
    }
}
