/*
 * Turns a PIN and a salt into a hash string, and checks a PIN against a stored hash.
 */
namespace DALRONO.Core.Interfaces;

public interface ISecurityService
{
    string HashPinWithSalt(string pin, string salt);
    bool VerifyPin(string pin, string salt, string storedHash);
}
