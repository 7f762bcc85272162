/*
 * Hashes passwords as SHA-256 over the password, a random per-call salt and a fixed pepper string,
 * and returns the Base64 hash and salt for storage. VerifyPassword recomputes the hash with the
 * stored salt and compares exactly, so hashing and verifying must use the same pepper.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace DALRONO.Infrastructure.Security
{
    public static class PasswordHasher
    {
        public static (string Hash, string Salt) HashPassword(string password)
        {
            // Generate a random 16-byte salt
            byte[] saltBytes = new byte[16];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(saltBytes);
            }
            // 16 random bytes encode to a 24-character Base64 salt, which is appended to the
            // password as text, not as bytes.
            string salt = Convert.ToBase64String(saltBytes);

            // Combine password + salt + internal pepper and hash with SHA256
            return (HashWithSalt(password, salt), salt);
        }

        public static bool VerifyPassword(string password, string storedHash, string storedSalt)
        {
            // An empty password or missing stored values fail without hashing, so an empty
            // password never verifies.
            if (string.IsNullOrEmpty(password) || string.IsNullOrEmpty(storedHash) || string.IsNullOrEmpty(storedSalt))
            {
                return false;
            }

            string computedHash = HashWithSalt(password, storedSalt);
            // Ordinal comparison is used because Base64 text is case-sensitive.
            return string.Equals(computedHash, storedHash, StringComparison.Ordinal);
        }

        private static string HashWithSalt(string password, string salt)
        {
            using (var sha256 = SHA256.Create())
            {
                // The order password, salt, pepper must match between hashing and verifying;
                // swapping any two gives a different hash.
                byte[] dataBytes = Encoding.UTF8.GetBytes(password + salt + "YOUR_PASSWORD_PEPPER_HERE");
                byte[] hashBytes = sha256.ComputeHash(dataBytes);
                return Convert.ToBase64String(hashBytes);
            }
        }
    }
}
