/*
 * Serves the user-management pages: listing users alongside one role's permissions, saving users,
 * toggling active status, resetting another user's password, changing one's own password and
 * editing a role's permission matrix. All reads and writes go through the injected user service,
 * and the controller only builds view models and routes the results. Post actions redirect back to
 * Index or RolePermissions and pass the outcome as success or error route values, which those
 * actions copy into the view model. The acting user comes from the session through one shared
 * helper.
 */
using Microsoft.AspNetCore.Mvc;
using DALRONO.Core.Entities;
using DALRONO.Core.Interfaces;
using DALRONO.Web.Models;

namespace DALRONO.Web.Controllers;

public class UsersController : Controller
{
    private readonly IUserService _userService;
    private readonly ILocalizationService _loc;

    public UsersController(IUserService userService, ILocalizationService loc)
    {
        _userService = userService;
        _loc = loc;
    }

    private async Task<User?> GetSessionActingUserAsync()
    {
        // The "UserId" session key is tried first, then "DALRONO_CurrentUserId"; when neither is
        // set, no lookup is made and the result is null.
        var userId = HttpContext.Session.GetInt32("UserId") ?? HttpContext.Session.GetInt32("DALRONO_CurrentUserId");
        return userId.HasValue ? await _userService.GetUserByIdAsync(userId.Value) : null;
    }

    public async Task<IActionResult> Index(int? roleId = null, string? success = null, string? error = null)
    {
        var users = await _userService.GetAllUsersAsync();
        var roles = await _userService.GetAllRolesAsync();
        // An explicit roleId wins. Otherwise the first listed role is used, and 1 only when no
        // roles exist: with roles [4, 7] and no query value, this gives 4.
        var targetRoleId = roleId ?? (roles.Count > 0 ? roles[0].Id : 1);
        var permissions = await _userService.GetPermissionsByRoleAsync(targetRoleId);
        var actingUser = await GetSessionActingUserAsync();
        // The role name must match "Admin" or "SuperAdmin" exactly, with case counting. The flag
        // is also true when no session user is found. It only shapes the view, because
        // ResetPassword sends the acting user's id to the service on its own.
        bool canResetPasswords = actingUser == null || actingUser.Role?.Name == "Admin" || actingUser.Role?.Name == "SuperAdmin";

        var vm = new UserManagementViewModel
        {
            Users = users,
            Roles = roles,
            SelectedRoleId = targetRoleId,
            SelectedRolePermissions = permissions,
            CanResetPasswords = canResetPasswords,
            SuccessMessage = success,
            ErrorMessage = error
        };
        return View(vm);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> SaveUser(SaveUserViewModel model)
    {
        if (!ModelState.IsValid)
        {
            // Redirecting instead of re-rendering drops the entered form values, and only the
            // error text travels in the query string.
            return RedirectToAction(nameof(Index), new { error = "Please provide valid username and full name." });
        }

        try
        {
            var user = new User
            {
                Id = model.Id,
                Username = model.Username.Trim().ToLowerInvariant(),
                FullName = model.FullName.Trim(),
                MobileNumber = model.MobileNumber?.Trim() ?? string.Empty,
                Email = model.Email?.Trim() ?? string.Empty,
                RoleId = model.RoleId,
                IsActive = model.IsActive
            };
            // The password goes to the service as entered, and the service decides how an empty
            // one is handled.
            await _userService.SaveUserAsync(user, model.Password);
            return RedirectToAction(nameof(Index), new { success = $"User '{user.Username}' saved successfully." });
        }
        catch (Exception ex)
        {
            // Any exception from the save becomes the error message shown on Index.
            return RedirectToAction(nameof(Index), new { error = ex.Message });
        }
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ResetPassword(ResetUserPasswordViewModel model)
    {
        // A password of only whitespace is turned away here even when model validation passes.
        if (!ModelState.IsValid || string.IsNullOrWhiteSpace(model.NewPassword))
        {
            return RedirectToAction(nameof(Index), new { error = "Please enter and confirm a new password." });
        }

        if (model.NewPassword != model.ConfirmPassword)
        {
            return RedirectToAction(nameof(Index), new { error = "New password and confirm password do not match." });
        }

        var actingUser = await GetSessionActingUserAsync();
        // The acting id is null when no session user is found. The service's message is forwarded
        // unchanged on both outcomes.
        var (success, msg) = await _userService.ResetUserPasswordAsync(model.TargetUserId, model.NewPassword, actingUser?.Id);
        if (!success)
        {
            return RedirectToAction(nameof(Index), new { error = msg });
        }

        return RedirectToAction(nameof(Index), new { success = msg });
    }

    [HttpGet]
    public async Task<IActionResult> ChangePassword()
    {
        var users = await _userService.GetAllUsersAsync();
        var activeUsers = users.Where(u => u.IsActive).ToList();

        var actingUser = await GetSessionActingUserAsync();

        var vm = new ChangePasswordViewModel
        {
            Username = actingUser?.Username ?? string.Empty,
            ActiveUsers = activeUsers
        };

        return View(vm);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ChangePassword(ChangePasswordViewModel model)
    {
        var users = await _userService.GetAllUsersAsync();
        // The list is rebuilt before validation because every return path re-renders the view, and
        // the view needs it.
        model.ActiveUsers = users.Where(u => u.IsActive).ToList();

        if (!ModelState.IsValid)
        {
            model.ErrorMessage = "Please fill in username, current password, and new password.";
            return View(model);
        }

        if (model.NewPassword != model.ConfirmPassword)
        {
            model.ErrorMessage = "New password and confirm password do not match.";
            return View(model);
        }

        // The check uses the username from the form, not the session, so the current password is
        // what authorizes the change.
        var (success, msg) = await _userService.ChangeOwnPasswordAsync(model.Username, model.CurrentPassword, model.NewPassword);
        if (!success)
        {
            model.ErrorMessage = msg;
            return View(model);
        }

        model.SuccessMessage = msg;
        // After a success the password fields are cleared, so the re-rendered form does not send
        // them back.
        model.CurrentPassword = string.Empty;
        model.NewPassword = string.Empty;
        model.ConfirmPassword = string.Empty;

        return View(model);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> ToggleStatus(int id)
    {
        bool ok = await _userService.ToggleUserStatusAsync(id);
        // A false result from the service becomes a generic error, and the id itself is not
        // checked here.
        return ok ? RedirectToAction(nameof(Index), new { success = "User active status updated." }) : RedirectToAction(nameof(Index), new { error = "Could not update user status." });
    }

    [HttpGet]
    public async Task<IActionResult> RolePermissions(int? roleId = null, string? success = null, string? error = null)
    {
        var roles = await _userService.GetAllRolesAsync();
        // The role is chosen with the same fallback as Index.
        var targetRoleId = roleId ?? (roles.Count > 0 ? roles[0].Id : 1);
        var permissions = await _userService.GetPermissionsByRoleAsync(targetRoleId);

        var vm = new UserManagementViewModel
        {
            Roles = roles,
            SelectedRoleId = targetRoleId,
            SelectedRolePermissions = permissions,
            SuccessMessage = success,
            ErrorMessage = error
        };
        return View(vm);
    }

    [HttpPost]
    [ValidateAntiForgeryToken]
    public async Task<IActionResult> UpdatePermissions(int roleId, List<RolePermission> permissions)
    {
        await _userService.UpdateRolePermissionsAsync(roleId, permissions);
        // The role id is passed back so the page reopens on the role just edited.
        return RedirectToAction(nameof(RolePermissions), new { roleId = roleId, success = "Role permission matrix updated successfully." });
    }
}
