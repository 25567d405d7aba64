/*
 * Describes a checklist as an init-only record; setting any string property or Items to null
 * stores an empty value instead.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Steady.Core.Models;

public sealed record ChecklistRecord
{
    public string Id    { get; init => field = value ?? ""; } = "";
    public string Title { get; init => field = value ?? ""; } = "";

    public List<ChecklistItem> Items { get; init => field = value ?? new(); } = new();

    public string CreatedAt { get; init => field = value ?? ""; } = "";
    public string UpdatedAt { get; init => field = value ?? ""; } = "";

    /// <summary>
    /// Unmatched JSON properties are kept here and written back when serialized.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
