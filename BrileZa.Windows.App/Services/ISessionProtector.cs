/*
 * Contract for protecting byte arrays and reversing that with Unprotect.
 */
namespace BrileZa.Windows.App.Services;

public interface ISessionProtector
{
    byte[] Protect(byte[] input);

    byte[] Unprotect(byte[] input);
}
