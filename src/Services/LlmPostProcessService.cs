using System.Text;

namespace SoundFactory.Services;

public class LlmPostProcessRequest
{
    public string WhisperText { get; set; } = "";
    public double AudioDurationSec { get; set; }
    public float WhisperConfidence { get; set; }
    public bool FlaggedAsHallucination { get; set; }
    public List<string> RosterNames { get; set; } = new();
    public List<string> NeighborLabels { get; set; } = new();
    public string SourcePckName { get; set; } = "";
    public int IndexId { get; set; }

    // Results: the language model's label, then the roster name fuzzy matching settled on.
    public string? FinalLabel { get; set; }
    public string? MatchedSuperstarName { get; set; }
}

public class LlmPostProcessResult
{
    public bool IsNonSpeech { get; set; }
    public string? Label { get; set; }
}

/// <summary>
/// Optional clean-up of Whisper text by a language model, chosen in Settings (provider, key,
/// model, endpoint).
/// </summary>
public static class LlmPostProcessService
{
    private const string NonSpeech = "NON_SPEECH";

    private const string SystemPrompt =
        "You label short voice clips from a WWE 2K wrestling game. You get a speech-to-text transcript " +
        "that may be misspelled or invented. Reply with one line only: a short clean label for the clip " +
        "(fix misspelled names, using a known name when one is meant; end the label with '?' if unsure), " +
        "or " + NonSpeech + " if the clip is silence, music, crowd noise or an invented transcript.";

    public static readonly (string Id, string Name, string DefaultModel, string Hint)[] AvailableProviders =
    [
        ("none", "None — built-in cleanup only", "", "Whisper's text is used as it is, after the built-in cleanup."),
        ("ollama", "Ollama (local) — Free", "llama3.2", "Ollama — runs locally, no API key needed. Enter your Ollama server's address."),
        ("openai", "OpenAI / OpenAI-compatible — key required", "gpt-4o-mini", "OpenAI or any OpenAI-compatible server — set your API key and the server's address below."),
        ("anthropic", "Anthropic Claude — key required", "claude-3-5-haiku-latest", "Anthropic Claude — set your API key and the service's address below."),
        ("gemini", "Google Gemini — key required", "gemini-1.5-flash", "Google Gemini — set your API key and the service's address below."),
    ];

    public static bool IsEnabled => CreateProvider() != null;

    private static ILlmProvider? CreateProvider()
    {
        var s = AppSettingsService.Current;
        var model = string.IsNullOrWhiteSpace(s.LlmModel)
            ? AvailableProviders.FirstOrDefault(p => p.Id == s.LlmProvider).DefaultModel
            : s.LlmModel.Trim();
        return s.LlmProvider switch
        {
            "ollama" => new OllamaProvider(s.LlmEndpoint, model),
            "openai" => new OpenAiProvider(s.LlmEndpoint, s.LlmApiKey, model),
            "anthropic" => new AnthropicProvider(s.LlmEndpoint, s.LlmApiKey, model),
            "gemini" => new GeminiProvider(s.LlmEndpoint, s.LlmApiKey, model),
            _ => null
        };
    }

    /// <summary>
    /// Asks the model for a label; null when no provider is chosen. The label is also recorded as
    /// the request's FinalLabel.
    /// </summary>
    public static async Task<LlmPostProcessResult?> PostProcessAsync(LlmPostProcessRequest request, CancellationToken ct)
    {
        var provider = CreateProvider();
        if (provider == null) return null;

        var user = new StringBuilder()
            .AppendLine($"Transcript: {request.WhisperText}")
            .AppendLine($"Duration: {request.AudioDurationSec:F1} s; confidence {request.WhisperConfidence:F2}"
                        + (request.FlaggedAsHallucination ? "; flagged as a likely invented transcript" : ""))
            .AppendLine($"Source pack: {request.SourcePckName}; index {request.IndexId}")
            .AppendLine($"Neighbouring labels: {string.Join("; ", request.NeighborLabels)}")
            .AppendLine($"Known names: {string.Join(", ", request.RosterNames.Take(300))}")
            .ToString();
        var reply = (await provider.SendAsync(SystemPrompt, user, ct)).Trim();
        var label = reply.Split('\n')[0].Trim().Trim('"', '\'', '.', ' ');

        if (label.Equals(NonSpeech, StringComparison.OrdinalIgnoreCase))
            return new LlmPostProcessResult { IsNonSpeech = true };
        request.FinalLabel = label.Length > 0 ? label : null;
        return new LlmPostProcessResult { Label = request.FinalLabel };
    }

    /// <summary>
    /// After a batch: waits for queued requests, then snaps each label (the model's, else
    /// Whisper's, without a trailing '?') that is not one of <paramref name="names"/> to the
    /// closest of them when at least 80% alike.
    /// </summary>
    public static void ApplyFuzzyMatching(LlmPostProcessRequest[] requests, HashSet<string> names)
    {
        LlmPostProcessQueue.WaitUntilIdle();
        foreach (var request in requests)
        {
            var label = (request.FinalLabel ?? request.WhisperText).Trim().TrimEnd('?').Trim();
            if (label.Length == 0 || names.Contains(label)) continue;
            string? best = null;
            double bestScore = 0;
            foreach (var name in names)
            {
                double score = Similarity(label.ToLowerInvariant(), name.ToLowerInvariant());
                if (score > bestScore) { bestScore = score; best = name; }
            }
            if (best == null || bestScore < 0.8) continue;
            request.FinalLabel = best;
            request.MatchedSuperstarName = best;
        }
    }

    /// <summary>1 − Levenshtein distance / longer length; 0 when the lengths alone rule out 80%.</summary>
    private static double Similarity(string a, string b)
    {
        int longer = Math.Max(a.Length, b.Length);
        if ( Math.Abs(a.Length - b.Length) > longer / 5) return 0;
        var row = Enumerable.Range(0, b.Length + 1).ToArray();
        for (int i = 1; i <= a.Length; i++)
        {
            int diagonal = row[0];
            row[0] = i;
            for (int j = 1; j <= b.Length; j++)
            {
                int above = row[j];
                row[j] = Math.Min(Math.Min(row[j] + 1, row[j - 1] + 1), diagonal + (a[i - 1] == b[j - 1] ? 0 : 1));
                diagonal = above;
            }
        }
        return 1.0 - (double)row[b.Length] / longer;
    }

    /// <summary>Sends a short message to the chosen provider and reports its reply or error.</summary>
    public static async Task<(bool success, string message)> TestConnectionAsync(CancellationToken ct)
    {
        var provider = CreateProvider();
        if (provider == null) return (false, "No AI provider selected");
        try
        {
            var reply = await provider.SendAsync("Reply with the single word OK.", "Connection test", ct);
            return (true, $"{provider.Name} connected — replied \"{reply.Trim()}\"");
        }
        catch (Exception ex)
        {
            return (false, $"{provider.Name}: {ex.Message}");
        }
    }
}

/// <summary>
/// Runs post-processing in the background for a batch, at most <see cref="Capacity"/> requests at
/// a time; a full queue refuses, and the caller then waits for the reply itself.
/// </summary>
public static class LlmPostProcessQueue
{
    private const int Capacity = 8;
    private static int _pending;

    public static bool TryEnqueue(LlmPostProcessRequest request)
    {
        if (Interlocked.Increment(ref _pending) > Capacity)
        {
            Interlocked.Decrement(ref _pending);
            return false;
        }
        _ = Task.Run(async () =>
        {
            // A failed request keeps the Whisper text already applied.
            try { await LlmPostProcessService.PostProcessAsync(request, CancellationToken.None); }
            catch { }
            finally { Interlocked.Decrement(ref _pending); }
        });
        return true;
    }

    internal static void WaitUntilIdle() => SpinWait.SpinUntil(() => Volatile.Read(ref _pending) == 0);
}
