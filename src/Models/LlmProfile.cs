namespace SmartTerminal.Models;

/// <summary>
/// A saved LLM endpoint; at most one profile is active and answers the chat.
/// </summary>
public sealed class LlmProfile
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Engine { get; init; } = "Ollama";
    public string ApiAddress { get; init; } = string.Empty;
    public string ModelName { get; init; } = string.Empty;
    public string ApiToken { get; init; } = string.Empty;
    public bool IsActive { get; init; }
}
