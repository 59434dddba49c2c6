/*
 * Plain-text name and password pair.
 */
namespace Core.Services
{
    public class UserCredentials
    {
        public string Name { get; set; }

        public string Password { get; set; }
    }
}
