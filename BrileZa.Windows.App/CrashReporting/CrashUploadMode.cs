/*
 * Choices for how crash reports are uploaded, from automatic to off.
 */
namespace BrileZa.Windows.App.CrashReporting;

public enum CrashUploadMode
{
    Auto,
    Prompt,
    Manual,
    Off,
}
