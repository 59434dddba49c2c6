/*
 * Creates a salted password hash and checks a password against one.
 */
namespace Core.Services
{
    public interface IHasher
    {
        void Create(string password, out string hash, out byte[] salt);

        bool Validate(string password, byte[] salt, string passwordHash);
    }
}
