/*
 * Builds a fixed configuration in memory instead of reading one. On the first GetConfig call it
 * creates a ConstantWebConfig holding one server entry and four users, and every later call
 * returns that same instance. Passwords are never stored as given: AddUser runs each one through
 * the injected hasher and keeps only the hash and salt. AddUser is internal and static, so another
 * provider can add accounts the same way.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Core.Config;
using Core.Services;

namespace ServerLogic.Config
{
    internal class ConstantConfigProvider : IConfigProvider
    {
        private readonly IHasher _hasher;
        private WebServerConfig _loadedConfig;

        public ConstantConfigProvider(IHasher hasher)
        {
            _hasher = hasher;
        }

        public WebServerConfig GetConfig()
        {
           // The null-coalescing assignment caches the instance, so the users are hashed once per
           // provider rather than on every call.
           return _loadedConfig ?? (_loadedConfig = new ConstantWebConfig(_hasher));
        }

        public void Update(System.Action<WebServerConfig> update)
        {
            // Changes go only to the cached instance and are not saved anywhere; before the first
            // GetConfig call that instance is still null.
            update(_loadedConfig);
        }

        [System.Serializable]
        [DataContract(Namespace = "")]
        public class ConstantWebConfig : WebServerConfig
        {
            public ConstantWebConfig(IHasher hasher)
            {
                var server = new ServerInfo
                {
                    TargetServerType = "netvideo",
                    ServerHost = "192.168.0.17",
                    ServerPort = 7010,
                    AuthInfo = new AuthInfo("developer", EncryptedString.Create("<server-password>")),
                };
                
                Servers.Add(server);

                
                var users = new List<UserInfo>();
                AddUser(users, "test", "test", UserRole.User, hasher);
                AddUser(users, "admin", "admin", UserRole.Administrator, hasher);
                AddUser(users, "sdkjgsdzlfgthjsjhgksdjflksdkjfksdjkfjsdlkfkjsdlkjfkljsdlkjfljswdfkskdfjlkdsjflkjsdkfj", "1", UserRole.User, hasher);
                AddUser(users, "a!@#$%^&*(){}[]`:'/?.~", "1", UserRole.User, hasher);

                Users = users;
            }


            /// <summary>
            /// IDs follow insertion order because each user takes the list length before it is
            /// added: test gets 0, admin 1, and the next two get 2 and 3.
            /// </summary>
            internal static void AddUser(List<UserInfo> users, string name, string password, UserRole role, IHasher hasher)
            {
                hasher.Create(password, out var hash, out var salt);
                users.Add(new UserInfo
                { 
                    UserID = users.Count, 
                    UserName = name, 
                    PasswordHash = hash, 
                    PasswordSalt = salt, 
                    Role = role, 
                    Permissions = new PermissionsInfo(),
                    IsBlocked = false,
                });
            }
        }
    }
}
