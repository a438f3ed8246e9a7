using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SmartTerminal.Models;

/// <summary>
/// Streams chat answers from the OpenAI-style chat completions endpoint that Ollama, LM Studio and
/// OpenAI all serve.
/// </summary>
public sealed class LlmChatClient
{
    private readonly HttpClient _httpClient;

    public LlmChatClient(HttpClient? httpClient)
    {
        _httpClient = httpClient ?? new HttpClient { Timeout = Timeout.InfiniteTimeSpan };
    }

    /// <summary>
    /// Sends the messages to the profile's model with streaming on and yields each piece of answer
    /// text as it arrives; a status other than success throws with the server's reply.
    /// </summary>
    public async IAsyncEnumerable<string> StreamChatAsync(
        LlmProfile profile,
        IEnumerable<ChatMessage> messages,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var body = new JsonObject
        {
            ["model"] = profile.ModelName,
            ["stream"] = true,
            ["messages"] = new JsonArray(messages
                .Select(m => (JsonNode)new JsonObject { ["role"] = m.Role, ["content"] = m.Content })
                .ToArray())
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, GetCompletionsUri(profile.ApiAddress))
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")
        };
        if (!string.IsNullOrWhiteSpace(profile.ApiToken))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", profile.ApiToken.Trim());
        }

        using var response = await _httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = await response.Content.ReadAsStringAsync(cancellationToken);
            throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {error}".Trim());
        }

        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken));
        while (await reader.ReadLineAsync(cancellationToken) is { } line)
        {
            // Server-sent events: each "data:" line carries one JSON chunk, and "[DONE]" ends it.
            if (!line.StartsWith("data:", StringComparison.Ordinal))
            {
                continue;
            }

            var data = line[5..].Trim();
            if (data == "[DONE]")
            {
                yield break;
            }

            var piece = JsonNode.Parse(data)?["choices"]?[0]?["delta"]?["content"]?.GetValue<string>();
            if (!string.IsNullOrEmpty(piece))
            {
                yield return piece;
            }
        }
    }

    /// <summary>
    /// "http://host:11434" and "https://api.openai.com/v1" both lead to .../v1/chat/completions.
    /// </summary>
    private static Uri GetCompletionsUri(string apiAddress)
    {
        var address = apiAddress.Trim().TrimEnd('/');
        return new Uri(address.EndsWith("/v1", StringComparison.OrdinalIgnoreCase)
            ? address + "/chat/completions"
            : address + "/v1/chat/completions");
    }
}
