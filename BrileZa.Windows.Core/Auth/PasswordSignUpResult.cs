/*
 * Holds a password sign-up's email and optional session; a null session means the email still
 * needs verification.
 */
namespace BrileZa.Windows.Core.Auth;

public sealed record PasswordSignUpResult(string Email, AuthSession? Session)
{
    public bool RequiresEmailVerification => Session is null;
}
