using System.Text.RegularExpressions;

namespace BrileZa.Windows.App.UI.Search;

partial class SupportBundleContents
{
    // 1. user profile path  →  the prefix is captured so the path structure stays diagnosable
    // 2. auth-token query   →  the parameter name is captured as <key>

    /// <summary>C:\Users\&lt;name&gt; or /Users/&lt;name&gt; pattern.</summary>
    [GeneratedRegex(
        @"(?<prefix>(?:\b[A-Za-z]:\\Users\\|/Users/))[^\\/\r\n]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex UserPathRegex();

    /// <summary>Auth-token query assignments.</summary>
    [GeneratedRegex(
        @"(?<key>[?&](?:access_token|refresh_token|token|secret|password|apikey|api_key))=[^&#\s]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex QueryTokenRegex();
}
