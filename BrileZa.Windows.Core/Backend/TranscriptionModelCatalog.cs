/*
 * Holds a built-in list of transcription model definitions and picks a preferred model id from any
 * given list. The default id is favoured, matched ignoring case, then the list's first entry, and
 * an empty list falls back to the default id itself.
 */
namespace BrileZa.Windows.Core.Backend;

public static class TranscriptionModelCatalog
{
    /// <summary>
    /// This id also belongs to the first entry of FallbackModels, so resolving against that list
    /// returns it.
    /// </summary>
    public const string DefaultModelId = "whisper-large-v3";

    /// <summary>
    /// Metadata holds a colour, an optional short label (null for the last two) and a description;
    /// CreditsPerRun is 3 for the one paid model and 1 elsewhere.
    /// </summary>
    public static readonly IReadOnlyList<TranscriptionModelDefinition> FallbackModels =
    [
        new(
            Id: "whisper-large-v3",
            Name: "Whisper V3 (Groq)",
            Owner: "groq",
            IsPaid: false,
            CreditsPerRun: 1,
            Metadata: new TranscriptionModelMetadata(
                "orange",
                "Recommended",
                "Fast default path aligned with the web app.")
        ),
        new(
            Id: "whisper-large-v3-turbo",
            Name: "Whisper V3 Turbo (Groq)",
            Owner: "groq",
            IsPaid: false,
            CreditsPerRun: 1,
            Metadata: new TranscriptionModelMetadata(
                "amber",
                "Fast",
                "Lower latency variant for quick turnaround.")
        ),
        new(
            Id: "gpt-4o-transcribe",
            Name: "GPT-4o",
            Owner: "openai",
            IsPaid: true,
            CreditsPerRun: 3,
            Metadata: new TranscriptionModelMetadata(
                "green",
                "Pro",
                "Higher quality transcription for premium usage.")
        ),
        new(
            Id: "gpt-4o-mini-transcribe",
            Name: "GPT-4o Mini",
            Owner: "openai",
            IsPaid: false,
            CreditsPerRun: 1,
            Metadata: new TranscriptionModelMetadata(
                "purple",
                null,
                "Balanced OpenAI option for general transcription.")
        ),
        new(
            Id: "whisper-1",
            Name: "Whisper 1",
            Owner: "openai",
            IsPaid: false,
            CreditsPerRun: 1,
            Metadata: new TranscriptionModelMetadata(
                "blue",
                null,
                "Legacy compatibility path when newer models are unavailable.")
        )
    ];

    public static string ResolvePreferredModelId(IReadOnlyList<TranscriptionModelDefinition> models)
    {
        // An empty list still yields the default id, though no model in it offers that id.
        if (models.Count == 0)
        {
            return DefaultModelId;
        }

        // Example: ["whisper-1", "WHISPER-LARGE-V3"] gives "WHISPER-LARGE-V3" in the list's own
        // casing, and with no match gives "whisper-1".
        var preferred = models.FirstOrDefault(
            model => string.Equals(model.Id, DefaultModelId, StringComparison.OrdinalIgnoreCase));

        return preferred?.Id ?? models[0].Id;
    }
}
