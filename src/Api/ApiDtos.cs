/*
 * Immutable records describe Gmail connection status, connect, sync and watch results, and
 * statement import mappings, presets and balance checks. Several string and list properties
 * replace a null given in an initializer with a default, so readers need no null checks, while
 * timestamps and the statement kind stay nullable.
 */
using System.Collections.Generic;

namespace Steady.Core.Api;

public sealed record GmailStatus
{
    public bool Configured { get; init; }
    public bool Connected { get; init; }
    /// <summary>
    /// The init accessor writes the backing field directly, turning null into an empty string; the
    /// same pattern recurs below.
    /// </summary>
    public string GoogleEmail { get; init => field = value ?? ""; } = "";
    public int TrackedSenderCount { get; init; }
    public string? LastSyncedAt { get; init; }
    public string LastError { get; init => field = value ?? ""; } = "";
    public bool AutomaticSyncAvailable { get; init; }
    public bool AutomaticSyncEnabled { get; init; }
    public string? WatchExpiresAt { get; init; }
    public string? LastPushAt { get; init; }
    public bool AiExtractionPremium { get; init; }
}

public sealed record GmailConnectStart
{
    public string AuthorizationUrl { get; init; } = "";
    public string ExpiresAt { get; init; } = "";
}

public sealed record GmailSyncResult
{
    public int Scanned { get; init; }
    public int Imported { get; init; }
    public int NotTask { get; init; }
    public int Skipped { get; init; }
    public int TrackedSenderCount { get; init; }
    public bool SenderLimitApplied { get; init; }
    public string SyncedAt { get; init; } = "";
}

public sealed record GmailWatchResult
{
    public bool AutomaticSyncEnabled { get; init; }
    public string? WatchExpiresAt { get; init; }
}

// Import column mapping, aligned to the server's mapping shape
// (HeaderRow / Columns / SpendingSign / DateOrder).
public sealed record ImportMapping
{
    public int HeaderRow { get; init; }
    /// <summary>
    /// Assigning null yields a new empty list, so Columns.Count is 0 instead of throwing; a
    /// non-null list is stored by reference.
    /// </summary>
    public List<string> Columns { get; init => field = value ?? new List<string>(); } = new();
    /// <summary>
    /// An omitted value and an explicit null both give "negative"; any other string is stored as
    /// is.
    /// </summary>
    public string SpendingSign { get; init => field = value ?? "negative"; } = "negative";
    public string DateOrder { get; init => field = value ?? "dmy"; } = "dmy";
    public string? StatementKind { get; init; }
}

public sealed record ImportPreset
{
    public string Id { get; init => field = value ?? ""; } = "";
    public string Name { get; init => field = value ?? ""; } = "";
    public string AccountType { get; init => field = value ?? ""; } = "";
}

public sealed record ImportBalanceCheck
{
    public int Checked { get; init; }
    public int Mismatches { get; init; }
}
