/*
 * Checks sign-in with Basic credentials, the users API, the PBKDF2 password hasher and the JSON
 * config file. The HTTP tests go through AppHost clients; the others build Pbkdf2Hasher,
 * JsonFileConfigProvider and UserService directly, with AppHost only supplying a HOME whose config
 * file is then inspected at ConfigPath. The restart test reuses one home folder, so users,
 * passwords, permissions and access flags must survive in that file.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Core.Config;
using Core.Services;
using Newtonsoft.Json.Linq;
using ServerLogic;
using ServerLogic.Config;
using Xunit;

namespace Tests
{
    public class UsersTests
    {
        [Fact]
        public async Task SignIn_TakesBasicCredentialsAndRefusesWrongOrBlockedUsers()
        {
            using var app = new AppHost();

            var list = await app.Admin().GetAsync("/api/users");
            Assert.Equal(HttpStatusCode.OK, list.StatusCode);
            Assert.Contains("\"admin\"", await list.Content.ReadAsStringAsync());
            // A wrong password and a missing Authorization header both give 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await app.As("admin", "wrong").GetAsync("/api/users")).StatusCode);
            Assert.Equal(HttpStatusCode.Unauthorized, (await app.CreateClient().GetAsync("/api/users")).StatusCode);

            var ann = app.Get<IUserService>().CreateUser("ann", "pw", UserRole.User);
            // Access set to true blocks the user, so even correct credentials then get 401.
            app.Get<IUserService>().UpdateAccess(ann.UserID, true, out _);
            Assert.Equal(HttpStatusCode.Unauthorized, (await app.As("ann", "pw").GetAsync("/api/users")).StatusCode);
        }

        [Fact]
        public async Task UsersApi_ManagesUsersAndKeepsThemAcrossRestart()
        {
            string home;
            int annId;
            using (var app = new AppHost())
            {
                home = app.Home;
                var admin = app.Admin();
                // The body has no role, and the created user comes back with role value 1.
                var created = await admin.PostAsync("/api/users", AppHost.Json("{\"userName\":\"ann\",\"password\":\"pw\"}"));
                Assert.Equal(HttpStatusCode.OK, created.StatusCode);
                var user = JObject.Parse(await created.Content.ReadAsStringAsync());
                Assert.Equal(1, (int)user["role"]);
                annId = (int)user["id"];
                // A repeated user name and an empty password are both refused with 400.
                Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/users", AppHost.Json("{\"userName\":\"ann\",\"password\":\"pw\"}"))).StatusCode);
                Assert.Equal(HttpStatusCode.BadRequest, (await admin.PostAsync("/api/users", AppHost.Json("{\"userName\":\"bob\",\"password\":\"\"}"))).StatusCode);
                // Passwords are stored as salted hashes, so the salt field is present and the
                // plain text "pw" is not.
                var config = File.ReadAllText(app.ConfigPath);
                Assert.Contains("PasswordSalt", config);
                Assert.DoesNotContain("\"pw\"", config);

                // Ann signs in but, lacking the administrator role, gets 403 on the user list.
                Assert.Equal(HttpStatusCode.Forbidden, (await app.As("ann", "pw").GetAsync("/api/users")).StatusCode);

                Assert.Equal(HttpStatusCode.OK, (await admin.GetAsync($"/api/users/{annId}")).StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, (await admin.GetAsync("/api/users/999")).StatusCode);
                // Renaming and changing the password at once: the new pair then authenticates
                // (403, not 401) and the old password fails with 401.
                Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync($"/api/users/{annId}", AppHost.Json("{\"userName\":\"anna\",\"password\":\"pw2\"}"))).StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, (await app.As("anna", "pw2").GetAsync("/api/users")).StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, (await app.As("anna", "pw").GetAsync("/api/users")).StatusCode);
                // Another user's name is refused.
                Assert.Equal(HttpStatusCode.BadRequest, (await admin.PutAsync($"/api/users/{annId}", AppHost.Json("{\"userName\":\"admin\"}"))).StatusCode);

                // The permissions are sent with PascalCase keys but read back with camelCase keys,
                // so both spellings must be accepted.
                var permissions = "{\"AvailableCamsHashes\":[\"abc\"],\"CanPlayArchive\":false,\"CanExport\":true}";
                Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync($"/api/users/{annId}/permissions", AppHost.Json(permissions))).StatusCode);
                var read = JObject.Parse(await admin.GetStringAsync($"/api/users/{annId}/permissions"));
                Assert.Equal("abc", (string)read["availableCamsHashes"][0]);
                Assert.False((bool)read["canPlayArchive"]);

                // Setting access to true blocks anna, and false unblocks her before the restart.
                Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync($"/api/users/{annId}/access", AppHost.Json("true"))).StatusCode);
                Assert.Equal("true", await admin.GetStringAsync($"/api/users/{annId}/access"));
                Assert.Equal(HttpStatusCode.Unauthorized, (await app.As("anna", "pw2").GetAsync("/api/users")).StatusCode);
                Assert.Equal(HttpStatusCode.OK, (await admin.PutAsync($"/api/users/{annId}/access", AppHost.Json("false"))).StatusCode);

                var adminId = app.Get<IUserService>().FindUser("admin").UserID;
                // The admin account cannot be deleted through the API.
                Assert.Equal(HttpStatusCode.BadRequest, (await admin.DeleteAsync($"/api/users/{adminId}")).StatusCode);
            }

            using (var restarted = new AppHost(home))
            {
                var admin = restarted.Admin();
                // After restart anna's new name, password, unblocked access and permissions must
                // all have been kept.
                Assert.Equal(HttpStatusCode.Forbidden, (await restarted.As("anna", "pw2").GetAsync("/api/users")).StatusCode);
                var read = JObject.Parse(await admin.GetStringAsync($"/api/users/{annId}/permissions"));
                Assert.Equal("abc", (string)read["availableCamsHashes"][0]);

                Assert.Equal(HttpStatusCode.OK, (await admin.DeleteAsync($"/api/users/{annId}")).StatusCode);
                // Deleting the same user twice gives 404 the second time.
                Assert.Equal(HttpStatusCode.NotFound, (await admin.DeleteAsync($"/api/users/{annId}")).StatusCode);
            }
        }

        [Fact]
        public void Hasher_ValidatesOnlyTheSamePasswordAndSaltsEachHash()
        {
            var hasher = new Pbkdf2Hasher();
            // Each Create picks its own salt, so the same password yields two different hashes.
            hasher.Create("secret", out var hash, out var salt);
            hasher.Create("secret", out var otherHash, out var otherSalt);

            Assert.True(hasher.Validate("secret", salt, hash));
            // Validation is case-sensitive and needs the salt the hash was made with.
            Assert.False(hasher.Validate("Secret", salt, hash));
            Assert.False(hasher.Validate("secret", otherSalt, hash));
            Assert.NotEqual(hash, otherHash);
        }

        [Fact]
        public void ConfigFile_RoundTripsServersAndUsers()
        {
            using var app = new AppHost();
            var hasher = new Pbkdf2Hasher();
            // These objects run outside the host but read and write the same file at
            // app.ConfigPath, since it lives under the HOME the AppHost set.
            var provider = new JsonFileConfigProvider(hasher);
            var users = new UserService(provider, hasher);
            users.CreateUser("ann", "pw", UserRole.User);
            // Update applies the change and saves it, so a fresh provider created afterwards sees
            // the server.
            provider.Update(c => c.Servers.Add(ServerInfo.FromDTO(new ServerInfoDTO
            {
                TargetServerType = "netvideo", ServerHost = "127.0.0.1", ServerPort = 7010, AuthInfo = new AuthInfoDTO("operator", "secret")
            })));

            var reloaded = new JsonFileConfigProvider(hasher).GetConfig();

            var server = Assert.Single(reloaded.Servers);
            // The stored password decrypts back to "secret" while that text never appears in the
            // file.
            Assert.Equal("secret", server.AuthInfo.Password.Decrypt());
            Assert.DoesNotContain("secret", File.ReadAllText(app.ConfigPath));
            // Besides ann the reloaded users include admin.
            Assert.Equal(new[] { "admin", "ann" }, reloaded.Users.Select(u => u.UserName).OrderBy(n => n));
            // Ann's stored hash and salt must let a new UserService on a fresh provider
            // authenticate her.
            Assert.NotNull(new UserService(new JsonFileConfigProvider(hasher), hasher).Authenticate("ann", "pw"));

            // An unreadable file is kept beside the new one.
            File.WriteAllText(app.ConfigPath, "{\"Servers\": [[");
            // GetConfig must not throw on the broken text, and the old content is kept byte for
            // byte in ConfigPath + ".bak".
            new JsonFileConfigProvider(hasher).GetConfig();
            Assert.Equal("{\"Servers\": [[", File.ReadAllText(app.ConfigPath + ".bak"));
        }
    }
}
