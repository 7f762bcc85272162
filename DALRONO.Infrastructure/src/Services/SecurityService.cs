/*
 * Hashes a PIN with SHA-256 over the PIN, then a fixed key, then the given salt, all as UTF-8, and
 * returns the digest as Base64. VerifyPin recomputes that hash and compares the strings exactly,
 * so a match needs the same salt that produced the stored hash.
 */
using DALRONO.Core.Interfaces;
using System.Security.Cryptography;
using System.Text;

namespace DALRONO.Infrastructure.Services;

public class SecurityService : ISecurityService
{
    public string HashPinWithSalt(string pin, string salt)
    {
        string saltKey = "YOUR_SALT_KEY_HERE";
        string dynamicSalt = saltKey + salt;
        string composite = pin + dynamicSalt;
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes(composite));
        return Convert.ToBase64String(bytes);
    }

    public bool VerifyPin(string pin, string salt, string storedHash)
    {
        var computedHash = HashPinWithSalt(pin, salt);
        return computedHash == storedHash;
    }
}
