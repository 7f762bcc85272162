using System.ComponentModel.DataAnnotations;
using DALRONO.Core.Entities;

namespace DALRONO.Web.Models;

/// <summary>Add or edit a user (Users/SaveUser); Id 0 adds. A password is set only when given.</summary>
public class SaveUserViewModel
{
    public int Id { get; set; }
    [Required] public string Username { get; set; } = string.Empty;
    [Required] public string FullName { get; set; } = string.Empty;
    public string? MobileNumber { get; set; }
    public string? Email { get; set; }
    public int RoleId { get; set; }
    public bool IsActive { get; set; } = true;
    public string? Password { get; set; }
}

/// <summary>An administrator sets another user's password (Users/ResetPassword).</summary>
public class ResetUserPasswordViewModel
{
    public int TargetUserId { get; set; }
    [Required] public string NewPassword { get; set; } = string.Empty;
    [Required] public string ConfirmPassword { get; set; } = string.Empty;
}

/// <summary>A user changes their own password after giving the current one (Users/ChangePassword).</summary>
public class ChangePasswordViewModel
{
    [Required] public string Username { get; set; } = string.Empty;
    [Required] public string CurrentPassword { get; set; } = string.Empty;
    [Required] public string NewPassword { get; set; } = string.Empty;
    public string ConfirmPassword { get; set; } = string.Empty;
    public List<User> ActiveUsers { get; set; } = new();
    public string? SuccessMessage { get; set; }
    public string? ErrorMessage { get; set; }
}
