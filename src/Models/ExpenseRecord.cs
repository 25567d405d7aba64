/*
 * Describes one expense, linked to an account, a finance category and a task, as a
 * JSON-serializable record. Non-nullable strings fall back to defaults when assigned null, and
 * unrecognized JSON members are kept in Extra.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Steady.Core.Models;

/// <summary>A domain expense record (category + account ledger).</summary>
public sealed record ExpenseRecord
{
    public string Id { get; init => field = value ?? ""; } = "";
    public string AccountId { get; init => field = value ?? ""; } = "";
    public string FinanceCategoryId { get; init => field = value ?? ""; } = "";
    public string TaskId { get; init => field = value ?? ""; } = "";
    public long AmountCents { get; init; }
    /// <summary>
    /// Omitted from written JSON while null, so a record with no account-side amount carries no
    /// such member.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? AccountAmountCents { get; init; }
    /// <summary>
    /// Held as an integer in millionths: the default 1_000_000 stands for a rate of 1, and a rate
    /// of 1.25 would be 1_250_000.
    /// </summary>
    public long ExchangeRateMicros { get; init; } = 1_000_000;
    /// <summary>
    /// An assigned null falls back to ExchangeRateSources.Same, matching the initializer.
    /// </summary>
    public string ExchangeRateSource { get; init => field = value ?? ExchangeRateSources.Same; } = ExchangeRateSources.Same;
    public string Currency { get; init => field = value ?? ""; } = "";
    public string Merchant { get; init => field = value ?? ""; } = "";
    public string Category { get; init => field = value ?? ""; } = "";
    public string SpentAt { get; init => field = value ?? ""; } = "";
    public string Notes { get; init => field = value ?? ""; } = "";
    public string CreatedAt { get; init => field = value ?? ""; } = "";
    public string UpdatedAt { get; init => field = value ?? ""; } = "";
    public string? DeletedAt { get; init; }
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; init; }
}
