/*
 * Abstracts a language-model backend that answers a system prompt plus user message
 * asynchronously.
 */
using System.Threading;
using System.Threading.Tasks;

namespace SoundFactory.Services;

public interface ILlmProvider
{
    string Name { get; }
    Task<string> SendAsync(string systemPrompt, string userMessage, CancellationToken ct);
}
