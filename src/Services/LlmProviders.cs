/*
 * Sends one system prompt and one user message to a chat-style language model service and returns
 * the reply text. Each provider subclass builds its API's JSON body and auth headers and passes
 * them to the shared PostAsync. PostAsync joins the endpoint and path, sends the POST and parses
 * the JSON reply, and the subclass then picks the text out of that tree.
 */
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SoundFactory.Services;

/// <summary>
/// A language-model service spoken to over HTTP. The endpoint is the service's base URL from
/// Settings (scheme, host, port); each provider adds its API's path.
/// </summary>
public abstract class HttpLlmProvider(string? endpoint, string? apiKey, string model) : ILlmProvider
{
    /// <summary>
    /// One client is shared by every provider and request, and any call that takes longer than 60
    /// seconds fails.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };

    /// <summary>
    /// A missing key becomes an empty string, so the auth header is still sent, only empty.
    /// </summary>
    protected string ApiKey => apiKey ?? "";
    protected string Model => model;

    public abstract string Name { get; }

    public abstract Task<string> SendAsync(string systemPrompt, string userMessage, CancellationToken ct);

    protected async Task<JsonNode> PostAsync(string path, object body, CancellationToken ct, params (string name, string value)[] headers)
    {
        // This check runs before the URL is built, so a blank endpoint fails with a message that
        // points to Settings rather than with a URI error.
        if (string.IsNullOrWhiteSpace(endpoint))
            throw new InvalidOperationException("No endpoint set — enter the service's address in Settings.");
        using var request = new HttpRequestMessage(HttpMethod.Post, endpoint.Trim().TrimEnd('/') + path)
        {
            Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json")
        };
        // Headers are added without validation, so values such as the Bearer string go through
        // exactly as given.
        foreach (var (name, value) in headers)
            request.Headers.TryAddWithoutValidation(name, value);
        using var response = await Http.SendAsync(request, ct);
        var text = await response.Content.ReadAsStringAsync(ct);
        // A non-success status throws with the code and the response body, so the caller sees the
        // service's own error text, which TestConnectionAsync reports as its message.
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"HTTP {(int)response.StatusCode}: {text}");
        return JsonNode.Parse(text)!;
    }
}

/// <summary>Ollama: POST /api/chat.</summary>
public class OllamaProvider(string? endpoint, string model) : HttpLlmProvider(endpoint, null, model)
{
    public override string Name => "Ollama";

    public override async Task<string> SendAsync(string systemPrompt, string userMessage, CancellationToken ct)
    {
        // Setting stream to false asks Ollama for one complete JSON reply instead of a stream of
        // chunks.
        var reply = await PostAsync("/api/chat", new
        {
            model = Model,
            stream = false,
            messages = new[] { new { role = "system", content = systemPrompt }, new { role = "user", content = userMessage } }
        }, ct);
        // Each step is null-conditional, so a reply that lacks the expected fields gives an empty
        // string instead of throwing. The other providers read their replies the same way.
        return (string?)reply["message"]?["content"] ?? "";
    }
}

/// <summary>OpenAI and OpenAI-compatible servers: POST /v1/chat/completions.</summary>
public class OpenAiProvider(string? endpoint, string? apiKey, string model) : HttpLlmProvider(endpoint, apiKey, model)
{
    public override string Name => "OpenAI";

    public override async Task<string> SendAsync(string systemPrompt, string userMessage, CancellationToken ct)
    {
        var reply = await PostAsync("/v1/chat/completions", new
        {
            model = Model,
            messages = new[] { new { role = "system", content = systemPrompt }, new { role = "user", content = userMessage } }
        }, ct, ("Authorization", "Bearer " + ApiKey));
        // Reads the message text of the first choice.
        return (string?)reply["choices"]?[0]?["message"]?["content"] ?? "";
    }
}

/// <summary>Anthropic: POST /v1/messages.</summary>
public class AnthropicProvider(string? endpoint, string? apiKey, string model) : HttpLlmProvider(endpoint, apiKey, model)
{
    public override string Name => "Anthropic";

    public override async Task<string> SendAsync(string systemPrompt, string userMessage, CancellationToken ct)
    {
        // Anthropic takes the system prompt as a separate field rather than as a message, and it
        // needs max_tokens, which here caps the reply at 256 tokens.
        var reply = await PostAsync("/v1/messages", new
        {
            model = Model,
            max_tokens = 256,
            system = systemPrompt,
            messages = new[] { new { role = "user", content = userMessage } }
        }, ct, ("x-api-key", ApiKey), ("anthropic-version", "2023-06-01"));
        // Reads the text of the first content block.
        return (string?)reply["content"]?[0]?["text"] ?? "";
    }
}

/// <summary>Google Gemini: POST /v1beta/models/{model}:generateContent.</summary>
public class GeminiProvider(string? endpoint, string? apiKey, string model) : HttpLlmProvider(endpoint, apiKey, model)
{
    public override string Name => "Gemini";

    public override async Task<string> SendAsync(string systemPrompt, string userMessage, CancellationToken ct)
    {
        // The model name is escaped because it becomes part of the URL path.
        var reply = await PostAsync($"/v1beta/models/{Uri.EscapeDataString(Model)}:generateContent", new
        {
            system_instruction = new { parts = new[] { new { text = systemPrompt } } },
            contents = new[] { new { role = "user", parts = new[] { new { text = userMessage } } } }
        }, ct, ("x-goog-api-key", ApiKey));
        // Reads the text of the first part of the first candidate.
        return (string?)reply["candidates"]?[0]?["content"]?["parts"]?[0]?["text"] ?? "";
    }
}
