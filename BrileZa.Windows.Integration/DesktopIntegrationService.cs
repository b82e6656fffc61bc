/*
 * Builds a fixed readiness report for desktop features. Each call returns a new summary with
 * hard-coded text, an overall Warning state and three checks, and reads no system or device state.
 */
namespace BrileZa.Windows.Integration;

public sealed class DesktopIntegrationService
{
    /// <summary>
    /// The overall State and StatusLabel are written by hand, not derived from the checks. Two
    /// checks are Ready and one is Warning, which gives the Warning and PARTIAL values. Nothing
    /// recomputes them, so a change to any check's State must be mirrored here.
    /// </summary>
    public DesktopIntegrationSummary GetSummary()
    {
        return new DesktopIntegrationSummary(
            Headline: "Desktop integration readiness",
            StatusLabel: "PARTIAL",
            State: IntegrationCheckState.Warning,
            Checks:
            [
                new DesktopIntegrationCheck(
                    Title: "Global hotkeys baseline",
                    Detail: "The shell can now reserve a dedicated integration surface for push-to-talk and start/stop recording shortcuts.",
                    State: IntegrationCheckState.Ready,
                    AuxiliaryValue: "Ctrl+Shift+Space"),
                new DesktopIntegrationCheck(
                    Title: "Audio capture service",
                    Detail: "WASAPI-backed microphone capture and live level sampling are wired into the record workspace.",
                    State: IntegrationCheckState.Ready,
                    ActionLabel: "VERIFY INPUT"),
                new DesktopIntegrationCheck(
                    Title: "Clipboard and paste hooks",
                    Detail: "Clipboard write is active. Foreground-app paste automation remains planned so Windows-specific behavior can be validated safely.",
                    State: IntegrationCheckState.Warning)
            ]);
    }
}
