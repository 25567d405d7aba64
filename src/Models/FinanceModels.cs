/*
 * Defines immutable JSON records for account adjustments, finance categories and transfers. Each
 * non-nullable string property turns a null assigned at init, including a JSON null read during
 * deserialization, into an empty string or its default, so readers never get null there. Unknown
 * JSON properties are collected in Extra and written back out on serialization, so data these
 * records don't model survives a round trip.
 */
using System.Text.Json.Serialization;

namespace Steady.Core.Models;

// Money is stored as INTEGER minor units (*_cents, signed), never floating point.
public sealed record AccountAdjustmentRecord
{
    public string Id { get; init => field = value ?? ""; } = "";
    public string AccountId { get; init => field = value ?? ""; } = "";
    public long AmountCents { get; init; }
    public string Note { get; init => field = value ?? ""; } = "";
    public string AdjustedAt { get; init => field = value ?? ""; } = "";
    public string CreatedAt { get; init => field = value ?? ""; } = "";
    public string UpdatedAt { get; init => field = value ?? ""; } = "";
    /// <summary>
    /// DeletedAt has no null coercion, so an absent value stays null instead of becoming an empty
    /// string like the other timestamps.
    /// </summary>
    public string? DeletedAt { get; init; }
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; init; }
}

public sealed record FinanceCategoryRecord
{
    public string Id { get; init => field = value ?? ""; } = "";
    public string Name { get; init => field = value ?? ""; } = "";
    /// <summary>
    /// Color falls back to "green" both when the property is omitted and when it is explicitly
    /// null, where the other strings fall back to empty.
    /// </summary>
    public string Color { get; init => field = value ?? "green"; } = "green";
    /// <summary>
    /// BuiltIn is an int rather than a bool, so it serializes as a number.
    /// </summary>
    public int BuiltIn { get; init; }
    public string CreatedAt { get; init => field = value ?? ""; } = "";
    public string UpdatedAt { get; init => field = value ?? ""; } = "";
    public string? DeletedAt { get; init; }
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; init; }
}

public sealed record TransferRecord
{
    public string Id { get; init => field = value ?? ""; } = "";
    public string FromAccountId { get; init => field = value ?? ""; } = "";
    public string ToAccountId { get; init => field = value ?? ""; } = "";
    public long AmountCents { get; init; }
    public string Currency { get; init => field = value ?? ""; } = "";
    public string TransferredAt { get; init => field = value ?? ""; } = "";
    public string Notes { get; init => field = value ?? ""; } = "";
    public string CreatedAt { get; init => field = value ?? ""; } = "";
    public string UpdatedAt { get; init => field = value ?? ""; } = "";
    public string? DeletedAt { get; init; }
    [JsonExtensionData] public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; init; }
}
