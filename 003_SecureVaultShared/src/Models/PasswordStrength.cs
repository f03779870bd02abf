/*
 * Grades password strength from Unknown, valued zero, upward through VeryWeak to VeryStrong,
 * valued five.
 */
namespace SecureVault.Shared.Models;

public enum PasswordStrength
{
    Unknown,
    VeryWeak,
    Weak,
    Fair,
    Strong,
    VeryStrong,
}
