/*
 * Manages user accounts, roles and per-module role permissions through the injected EF Core
 * context, with PasswordHasher supplying each salted hash and its check. Reads load the user's
 * Role alongside the user. Methods that change data edit entities the context is tracking and then
 * call SaveChangesAsync. Username lookups ignore case, and SaveUserAsync stores usernames trimmed
 * and lowercased. Expected failures in authentication and password methods come back as a
 * (Success, Message) result rather than an exception, while SaveUserAsync throws
 * InvalidOperationException.
 */
using Microsoft.EntityFrameworkCore;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Infrastructure.Data;
using DALRONO.Infrastructure.Security;

namespace DALRONO.Services.UserManagement;

public class UserService : IUserService
{
    /// <summary>
    /// One context is shared by every method here, so entities it returns stay tracked and any
    /// later SaveChangesAsync on it also writes edits made to them.
    /// </summary>
    private readonly DALRONODbContext _dbContext;

    public UserService(DALRONODbContext dbContext)
    {
        _dbContext = dbContext;
    }

    public async Task<List<User>> GetAllUsersAsync()
    {
        return await _dbContext.Users.Include(u => u.Role).OrderBy(u => u.Username).ToListAsync();
    }

    public async Task<User?> GetUserByIdAsync(int id)
    {
        return await _dbContext.Users.Include(u => u.Role).FirstOrDefaultAsync(u => u.Id == id);
    }

    public async Task<User?> GetUserByUsernameAsync(string username)
    {
        if (string.IsNullOrWhiteSpace(username)) return null;
        // Only the input is trimmed, and both sides are lowercased, so " Alice " finds a stored
        // "ALICE" or "alice".
        return await _dbContext.Users.Include(u => u.Role).FirstOrDefaultAsync(u => u.Username.ToLower() == username.Trim().ToLower());
    }

    /// <summary>
    /// The checks run in a fixed order (blank input, unknown user, inactive account, wrong
    /// password), and each failure has its own message.
    /// </summary>
    public async Task<(bool Success, string Message, User? User)> AuthenticateAsync(string username, string password)
    {
        if (string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            return (false, "Username and password required.", null);
        }

        var user = await GetUserByUsernameAsync(username);
        if (user == null)
        {
            return (false, "User not found.", null);
        }

        if (!user.IsActive)
        {
            return (false, "User account is inactive. Please contact administrator.", null);
        }

        if (!PasswordHasher.VerifyPassword(password, user.PasswordHash, user.PasswordSalt))
        {
            return (false, "Incorrect password.", null);
        }

        // The user came back tracked from the lookup, so this save writes the local-time login
        // stamp.
        user.LastLoginAt = DateTime.Now;
        await _dbContext.SaveChangesAsync();

        return (true, "Authentication successful.", user);
    }

    public async Task<User> SaveUserAsync(User user, string? newPassword = null)
    {
        // A null username becomes empty and is rejected below; "  Bob " becomes "bob".
        var normalizedUsername = (user.Username ?? string.Empty).Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(normalizedUsername))
        {
            throw new InvalidOperationException("Username is required.");
        }

        // An Id of 0 marks a new account to insert; any other Id updates an existing row.
        if (user.Id == 0)
        {
            // Stored names are lowercased for the comparison, so "Bob" and "bob" count as the same
            // name.
            if (await _dbContext.Users.AnyAsync(u => u.Username.ToLower() == normalizedUsername))
            {
                throw new InvalidOperationException($"Username '{normalizedUsername}' already exists.");
            }

            user.Username = normalizedUsername;
            // When no password is supplied, a new account gets a random password that must be reset before use.
            var (hash, salt) = PasswordHasher.HashPassword(string.IsNullOrWhiteSpace(newPassword) ? Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32)) : newPassword);
            user.PasswordHash = hash;
            user.PasswordSalt = salt;
            user.CreatedAt = DateTime.Now;
            await _dbContext.Users.AddAsync(user);
        }
        else
        {
            // Values are copied onto this tracked row, so the caller's user object is never
            // attached to the context.
            var existing = await _dbContext.Users.Include(u => u.Role).FirstOrDefaultAsync(u => u.Id == user.Id);
            if (existing == null)
            {
                throw new InvalidOperationException("User account not found.");
            }

            // If not the default superadmin, we can update username
            if (!existing.Username.Equals("superadmin", StringComparison.OrdinalIgnoreCase) &&
                !existing.Username.Equals(normalizedUsername, StringComparison.OrdinalIgnoreCase))
            {
                // The account's own row is left out, so only another user holding the name causes
                // a conflict.
                if (await _dbContext.Users.AnyAsync(u => u.Id != user.Id && u.Username.ToLower() == normalizedUsername))
                {
                    throw new InvalidOperationException($"Username '{normalizedUsername}' is already taken by another user.");
                }
                existing.Username = normalizedUsername;
            }

            existing.FullName = user.FullName;
            existing.MobileNumber = user.MobileNumber;
            existing.Email = user.Email;
            
            // Allow changing roles and activation status, unless attempting to modify the main superadmin account
            if (!existing.Username.Equals("superadmin", StringComparison.OrdinalIgnoreCase))
            {
                // The superadmin test reads the name after any rename made earlier in this call.
                // An account renamed to "superadmin" here therefore keeps its current role and is
                // set active.
                existing.RoleId = user.RoleId;
                existing.IsActive = user.IsActive;
            }
            else
            {
                // For this account the caller's RoleId and IsActive are ignored.
                existing.IsActive = true; // Superadmin is always active
            }

            // A blank newPassword leaves the stored hash and salt unchanged.
            if (!string.IsNullOrWhiteSpace(newPassword))
            {
                var (hash, salt) = PasswordHasher.HashPassword(newPassword);
                existing.PasswordHash = hash;
                existing.PasswordSalt = salt;
            }

            await _dbContext.SaveChangesAsync();
            return existing;
        }

        // Only new accounts reach this point, so this save commits the insert staged by AddAsync.
        await _dbContext.SaveChangesAsync();
        return user;
    }

    public async Task<bool> ToggleUserStatusAsync(int id)
    {
        // FindAsync looks up by primary key and does not load Role. Flipping the flag changes an
        // active account to inactive and back.
        var user = await _dbContext.Users.FindAsync(id);
        if (user == null) return false;

        user.IsActive = !user.IsActive;
        await _dbContext.SaveChangesAsync();
        return true;
    }

    public async Task<List<Role>> GetAllRolesAsync()
    {
        return await _dbContext.Roles.OrderBy(r => r.Id).ToListAsync();
    }

    public async Task<List<RolePermission>> GetPermissionsByRoleAsync(int roleId)
    {
        return await _dbContext.RolePermissions
            .Where(p => p.RoleId == roleId)
            .OrderBy(p => p.ModuleName)
            .ToListAsync();
    }

    public async Task<bool> UpdateRolePermissionsAsync(int roleId, List<RolePermission> permissions)
    {
        // The role's rows are replaced: all current rows are removed and the supplied ones added,
        // and both steps commit in one SaveChangesAsync. An empty list leaves the role with no
        // permissions. The method returns true whenever it finishes; a failure surfaces as an
        // exception.
        var existing = await _dbContext.RolePermissions.Where(p => p.RoleId == roleId).ToListAsync();
        _dbContext.RolePermissions.RemoveRange(existing);

        foreach (var p in permissions)
        {
            // The target RoleId overwrites each row's own value, so rows built for another role
            // are bound to this one.
            p.RoleId = roleId;
        }

        await _dbContext.RolePermissions.AddRangeAsync(permissions);
        await _dbContext.SaveChangesAsync();
        return true;
    }

    public async Task<bool> HasPermissionAsync(int userId, string moduleName, string action)
    {
        var user = await _dbContext.Users.Include(u => u.Role).FirstOrDefaultAsync(u => u.Id == userId);
        // A missing user, or one with no Role loaded, is denied.
        if (user == null || user.Role == null) return false;

        // SuperAdmin bypasses checks
        if (user.Role.Name == "SuperAdmin") return true;

        // The module name is trimmed and matched without regard to case. The first matching row
        // decides the result.
        var perm = await _dbContext.RolePermissions
            .FirstOrDefaultAsync(p => p.RoleId == user.RoleId && p.ModuleName.ToLower() == moduleName.Trim().ToLower());

        if (perm == null) return false;

        // The action is lowercased but not trimmed. "Edit" maps to CanEdit, while " edit" and any
        // unknown action give false.
        return action.ToLower() switch
        {
            "view" => perm.CanView,
            "create" => perm.CanCreate,
            "edit" => perm.CanEdit,
            "delete" => perm.CanDelete,
            _ => false
        };
    }

    public async Task<(bool Success, string Message)> ResetUserPasswordAsync(int targetUserId, string newPassword, int? actingUserId = null)
    {
        // Length counts the raw string, spaces included, so "ab c" passes.
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 4)
        {
            return (false, "New password must be at least 4 characters long.");
        }

        // With no actingUserId, the role check is skipped entirely. Otherwise the acting user must
        // exist, be active, and have a role named exactly "Admin" or "SuperAdmin".
        if (actingUserId.HasValue)
        {
            var actingUser = await _dbContext.Users.Include(u => u.Role).FirstOrDefaultAsync(u => u.Id == actingUserId.Value);
            var actingRoleName = actingUser?.Role?.Name;
            if (actingUser == null || !actingUser.IsActive || (actingRoleName != "Admin" && actingRoleName != "SuperAdmin"))
            {
                return (false, "Only Admin or Super Admin can reset user passwords.");
            }
        }

        // The target's active status is not checked, so inactive accounts can be reset too.
        var targetUser = await _dbContext.Users.FindAsync(targetUserId);
        if (targetUser == null)
        {
            return (false, "Target user account not found.");
        }

        var (hash, salt) = PasswordHasher.HashPassword(newPassword);
        targetUser.PasswordHash = hash;
        targetUser.PasswordSalt = salt;

        await _dbContext.SaveChangesAsync();
        return (true, $"Password for '{targetUser.Username}' has been reset successfully.");
    }

    public async Task<(bool Success, string Message)> ChangeOwnPasswordAsync(string username, string currentPassword, string newPassword)
    {
        if (string.IsNullOrWhiteSpace(username))
        {
            return (false, "Username is required.");
        }
        if (string.IsNullOrWhiteSpace(currentPassword))
        {
            return (false, "Current password is required.");
        }
        if (string.IsNullOrWhiteSpace(newPassword) || newPassword.Length < 4)
        {
            return (false, "New password must be at least 4 characters long.");
        }

        var user = await GetUserByUsernameAsync(username);
        // A missing account and an inactive one return the same message.
        if (user == null || !user.IsActive)
        {
            return (false, "Active user account not found.");
        }

        // The current password has to verify against the stored salt before any new hash replaces
        // it.
        if (!PasswordHasher.VerifyPassword(currentPassword, user.PasswordHash, user.PasswordSalt))
        {
            return (false, "Current password is incorrect.");
        }

        var (hash, salt) = PasswordHasher.HashPassword(newPassword);
        user.PasswordHash = hash;
        user.PasswordSalt = salt;

        await _dbContext.SaveChangesAsync();
        return (true, $"Password for '{user.Username}' changed successfully.");
    }
}
