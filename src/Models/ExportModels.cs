/*
 * Records for exported data: legacy global counts and a pre-start ledger chunk with per-account
 * totals and older spending rows. Both outer records keep unknown JSON properties in Extra, so
 * they survive a read and write cycle.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Steady.Core.Models;

/// <summary>Legacy global counts. Extras are preserved.</summary>
public sealed record OlderCounts
{
    public long OpenTasks { get; init; }
    public long DoneTasks { get; init; }
    public long DeletedTasks { get; init; }
    public long DeletedExpenses { get; init; }
    public long Activity { get; init; }
    public long People { get; init; }
    public long Sessions { get; init; }
    /// <summary>
    /// Nullable, so an absent value stays null and is not read as zero.
    /// </summary>
    public long? Notes { get; init; }

    /// <summary>
    /// Unmatched JSON properties are collected here on read and written back out on serialization.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; init; }
}

public sealed record LedgerCarryAccount
{
    public long Spent { get; init; }
    public long TransferredOut { get; init; }
    public long TransferredIn { get; init; }
    public long Adjusted { get; init; }
}

public sealed record LedgerCarrySpending
{
    /// <summary>
    /// A null here, such as a JSON null for Month, is stored as an empty string.
    /// </summary>
    public string Month { get; init => field = value ?? ""; } = "";
    public string Currency { get; init => field = value ?? ""; } = "";
    public string Category { get; init => field = value ?? ""; } = "";
    public long Cents { get; init; }
    public long Count { get; init; }
}

/// <summary>A pre-start ledger chunk. Extras are preserved.</summary>
public sealed record LedgerCarry
{
    /// <summary>
    /// A null assignment is replaced with a new empty dictionary.
    /// </summary>
    public Dictionary<string, LedgerCarryAccount> Accounts { get; init => field = value ?? new(); } = new();
    public long OlderExpenses { get; init; }
    public long OlderTransfers { get; init; }
    public long OlderAdjustments { get; init; }
    public List<LedgerCarrySpending> OlderSpending { get; init; } = new();

    [JsonExtensionData]
    public Dictionary<string, System.Text.Json.JsonElement>? Extra { get; init; }
}
