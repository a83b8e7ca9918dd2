namespace Belvirex.Framework;

/// <summary>
/// The OpenAI-compatible model that the characters chat with, set in the welcome wizard's LLM step.
/// </summary>
public class LlmSettings
{
    public const string StorageKey = "Settings/LlmConfig";

    /// <summary>
    /// The API's base address, e.g. http://127.0.0.1:5091/v1; the client adds /chat/completions.
    /// </summary>
    public string Endpoint { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string ModelId { get; set; } = "";
}
