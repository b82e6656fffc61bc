using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BrileZa.Windows.Core.Auth;

public sealed record PasswordSignUpResult(string Email, AuthSession? Session)
{
    /// <summary>
    /// A missing session is the only signal that email confirmation is pending.
    /// </summary>
    public bool RequiresEmailVerification => Session is null;
}
