/*
 * Immutable records carry integration readiness. A summary holds an overall state and an ordered
 * list of checks, and each check's action and auxiliary text default to null when not given.
 */
namespace BrileZa.Windows.Integration;

public sealed record DesktopIntegrationCheck(
    string Title,
    string Detail,
    IntegrationCheckState State,
    string? ActionLabel = null,
    string? AuxiliaryValue = null);

public sealed record DesktopIntegrationSummary(
    string Headline,
    string StatusLabel,
    IntegrationCheckState State,
    IReadOnlyList<DesktopIntegrationCheck> Checks)
{
    /// <summary>
    /// Constant text that ignores Headline, State and Checks, so it never reflects what a given
    /// summary holds.
    /// </summary>
    public string StatusMessage => "Desktop integration baselines are visible now. Recording is wired, while global hotkeys and paste automation still need validation.";
}

public enum IntegrationCheckState
{
    Ready,
    Warning,
    Pending
}
