/*
 * The four top-level sections of the app shell.
 */
namespace BrileZa.Windows.App.ViewModels;

public enum ShellSection
{
    Record,
    History,
    Statistics,
    Settings,
}
