/*
 * Copies text to the clipboard through WPF's Clipboard class.
 */
using System.Windows;

namespace BrileZa.Windows.App.Services;

public sealed class WpfClipboardService : IClipboardService
{
    public void SetText(string text) => Clipboard.SetText(text);
}
