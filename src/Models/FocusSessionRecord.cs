/*
 * Holds one completed focus session as a JSON-serializable record. Null string assignments are
 * replaced by defaults, and unknown JSON members are preserved in Extra.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Steady.Core.Models;

/// <summary>A completed focus session.</summary>
public sealed record FocusSessionRecord
{
    public string Id { get; init => field = value ?? ""; } = "";
    public string TaskId { get; init => field = value ?? ""; } = "";
    public string TaskTitle { get; init => field = value ?? ""; } = "";
    /// <summary>
    /// An assigned null falls back to TaskAreas.Work, matching the initializer.
    /// </summary>
    public string Area { get; init => field = value ?? TaskAreas.Work; } = TaskAreas.Work;
    public long DurationSeconds { get; init; }
    public string StartedAt { get; init => field = value ?? ""; } = "";
    public string EndedAt { get; init => field = value ?? ""; } = "";
    /// <summary>
    /// Source is left out of written JSON while it is null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Source { get; init; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
