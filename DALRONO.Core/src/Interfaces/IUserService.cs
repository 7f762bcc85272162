/*
 * Declares user accounts, roles and permission checks. AuthenticateAsync and both password calls
 * return a success flag with a message. SaveUserAsync takes an optional new password, and
 * HasPermissionAsync checks a user against a module name and action string.
 */
using DALRONO.Core.Entities;

namespace DALRONO.Core.Interfaces
{
    public interface IUserService
    {
        Task<List<User>> GetAllUsersAsync();
        Task<User?> GetUserByIdAsync(int id);
        Task<User?> GetUserByUsernameAsync(string username);
        Task<(bool Success, string Message, User? User)> AuthenticateAsync(string username, string password);
        Task<User> SaveUserAsync(User user, string? newPassword = null);
        Task<bool> ToggleUserStatusAsync(int id);
        /// <summary>
        /// actingUserId is optional, so a reset can be requested without naming who made it.
        /// </summary>
        Task<(bool Success, string Message)> ResetUserPasswordAsync(int targetUserId, string newPassword, int? actingUserId = null);
        Task<(bool Success, string Message)> ChangeOwnPasswordAsync(string username, string currentPassword, string newPassword);
        Task<List<Role>> GetAllRolesAsync();
        Task<List<RolePermission>> GetPermissionsByRoleAsync(int roleId);
        Task<bool> UpdateRolePermissionsAsync(int roleId, List<RolePermission> permissions);
        Task<bool> HasPermissionAsync(int userId, string moduleName, string action);
    }
}
