using BrileZa.Windows.App.CrashReporting;

namespace BrileZa.Windows.App.Services;

public interface IUserPreferencesStore
{
    UserPreferencesSnapshot Load();

    void Save(UserPreferencesSnapshot snapshot);
}

/// <summary>
/// A null model id means none has been chosen yet.
/// </summary>
public sealed record UserPreferencesSnapshot(
    string? TranscriptionModelId = null,
    CrashUploadMode CrashUploadMode = CrashUploadMode.Prompt);
