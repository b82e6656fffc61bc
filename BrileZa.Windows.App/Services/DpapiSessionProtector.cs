using System.Security.Cryptography;

namespace BrileZa.Windows.App.Services;

/// <summary>
/// Windows DPAPI for the current user: only the same Windows account can read the bytes back.
/// </summary>
public sealed class DpapiSessionProtector : ISessionProtector
{
    public byte[] Protect(byte[] input) => ProtectedData.Protect(input, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] input) => ProtectedData.Unprotect(input, null, DataProtectionScope.CurrentUser);
}
