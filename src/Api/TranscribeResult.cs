namespace Steady.Core.Api;

/// <summary>Core's transcription status response.</summary>
public sealed record TranscribeStatus
{
    public bool Configured { get; init; }
}

/// <summary>Core's transcription output — the {text}/{error}/{fallback} shape.</summary>
public sealed record TranscribeResult
{
    public string? Text { get; init; }
    public string? Error { get; init; }
    /// <summary>
    /// Each field is nullable, so an absent field stays distinct from false or an empty string.
    /// </summary>
    public bool? Fallback { get; init; }
}
