/*
 * Contract for putting text on the clipboard.
 */
namespace BrileZa.Windows.App.Services;

public interface IClipboardService
{
    void SetText(string text);
}
