/*
 * Defines the account type vocabulary and a JSON-serializable account record. Each non-nullable
 * string init accessor swaps an assigned null for a fixed default, so those properties never hold
 * null after construction or deserialization.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Steady.Core.Models;

/// <summary>Canonical vocabularies.</summary>
public static class AccountTypes
{
    public const string Cash = "cash";
    public const string Bank = "bank";
    public const string Card = "card";
    public const string Digital = "digital";
    /// <summary>
    /// Lists the four types in a fixed sequence with Bank first, which differs from the order of
    /// the constants above.
    /// </summary>
    public static readonly string[] Order = [Bank, Card, Cash, Digital];
}

/// <summary>A domain account record.</summary>
public sealed record AccountRecord
{
    public string Id { get; init => field = value ?? ""; } = "";
    public string Name { get; init => field = value ?? ""; } = "";
    /// <summary>
    /// An assigned null becomes Bank, the same value as the initializer, so Type is never null.
    /// </summary>
    public string Type { get; init => field = value ?? AccountTypes.Bank; } = AccountTypes.Bank;
    public string Currency { get; init => field = value ?? ""; } = "";
    public long OpeningBalanceCents { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? CreditLimitCents { get; init; }
    public string Color { get; init => field = value ?? "green"; } = "green";
    public string Notes { get; init => field = value ?? ""; } = "";
    public string? ArchivedAt { get; init; }
    public string CreatedAt { get; init => field = value ?? ""; } = "";
    public string UpdatedAt { get; init => field = value ?? ""; } = "";
    public string? DeletedAt { get; init; }
    /// <summary>
    /// Collects JSON members that match no property on read and writes them back on write, so
    /// unknown fields survive a round trip.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
