/*
 * Plain data carriers with no logic: a server and a user as sent to clients, and the name and
 * password of a login request. Role is a plain number, and ServerPort may be absent.
 */
using Core;

namespace App.Models {
    public class ServerDto {
        public string Id { get; set; }
        public string Name { get; set; }
        public string ServerHost { get; set; }
        public uint? ServerPort { get; set; }
        public ServerState State { get; set; }
    }

    public class UserDto {
        public int Id { get; set; }
        public string Name { get; set; }
        public int Role { get; set; }
        public bool IsBlocked { get; set; }
    }

    public class LoginModel {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
