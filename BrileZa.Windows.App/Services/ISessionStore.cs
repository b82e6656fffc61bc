/*
 * Contract for persisting an auth session; Load may return null.
 */
using BrileZa.Windows.Core.Auth;

namespace BrileZa.Windows.App.Services;

public interface ISessionStore
{
    AuthSession? Load();

    void Save(AuthSession session);

    void Clear();
}
