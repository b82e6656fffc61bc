namespace BrileZa.Windows.App.Services;

public interface IUserPreferencesStore
{
    UserPreferencesSnapshot Load();

    void Save(UserPreferencesSnapshot snapshot);
}
