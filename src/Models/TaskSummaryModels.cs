/*
 * Defines JSON records for a saved task-list filter and a checklist item. Their strings coerce
 * null to a default at init, and unknown JSON properties are kept in Extra so they survive a round
 * trip.
 */
using System.Text.Json.Serialization;

namespace Steady.Core.Models;

// Saved filter view for the task list.
public sealed record SavedTaskView
{
    public string Id { get; init => field = value ?? ""; } = "";
    public string Name { get; init => field = value ?? ""; } = "";
    public string? Area { get; init; }
    public string? Category { get; init; }
    /// <summary>
    /// Status, Priority and Due become "any" when omitted or null, while Area and Category stay
    /// nullable with no default.
    /// </summary>
    public string Status { get; init => field = value ?? "any"; } = "any";
    public string Priority { get; init => field = value ?? "any"; } = "any";
    public string Due { get; init => field = value ?? "any"; } = "any";
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; init; }
}

// Shared checklist item shape for multiple checklist frontend models.
public sealed record ChecklistItem
{
    public string Id { get; init => field = value ?? ""; } = "";
    public string Text { get; init => field = value ?? ""; } = "";
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; init; }
}
