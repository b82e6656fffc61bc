using System.Text.Json;

namespace BrileZa.Windows.App.Services;

public sealed class JsonUserPreferencesStore(string directory) : IUserPreferencesStore
{
    private readonly string _path = Path.Combine(directory, "preferences.json");

    /// <summary>
    /// With no file yet, no model is chosen and crash uploads ask first.
    /// </summary>
    public UserPreferencesSnapshot Load() =>
        File.Exists(_path)
            ? JsonSerializer.Deserialize<UserPreferencesSnapshot>(File.ReadAllText(_path)) ?? new UserPreferencesSnapshot()
            : new UserPreferencesSnapshot();

    public void Save(UserPreferencesSnapshot snapshot)
    {
        Directory.CreateDirectory(directory);
        File.WriteAllText(_path, JsonSerializer.Serialize(snapshot));
    }
}
