namespace Steady.Core.Api;

/// <summary>Mirrors core's /attachments item shape so every client reading the
/// list doesn't have to re-parse raw JSON objects.</summary>
public sealed record AttachmentRecord
{
    public string Id { get; init; } = "";
    public string EntityType { get; init; } = "";
    public string EntityId { get; init; } = "";
    public string FileName { get; init; } = "";
    public string ContentType { get; init; } = "";
    /// <summary>
    /// ByteSize is a long so attachments over 2 GB still fit; a missing field reads as zero.
    /// </summary>
    public long ByteSize { get; init; }
    public string CreatedAt { get; init; } = "";
}

public sealed record AttachmentList
{
    /// <summary>
    /// Defaults to an empty list so callers can iterate without a null check when the reply has no
    /// attachments.
    /// </summary>
    public List<AttachmentRecord> Attachments { get; init; } = new();
}
