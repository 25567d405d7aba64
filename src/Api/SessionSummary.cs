/*
 * Session entries keep text fields as strings defaulting to empty; SessionList groups them.
 */
namespace Steady.Core.Api;

public sealed record SessionSummary
{
    public string Id { get; init; } = "";
    public string Label { get; init; } = "";
    public string Client { get; init; } = "";
    public string Country { get; init; } = "";
    public string CreatedAt { get; init; } = "";
    public string LastUsedAt { get; init; } = "";
    public bool IsCurrent { get; init; }
}

public sealed record SessionList
{
    /// <summary>
    /// Initialized empty so an unset list iterates as zero sessions.
    /// </summary>
    public List<SessionSummary> Sessions { get; init; } = new();
}
