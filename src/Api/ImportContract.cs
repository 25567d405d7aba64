/*
 * Defines immutable records for an import's summary, its detected statement kind and each
 * previewed row, with money held as whole cents in long values. The string and list members turn a
 * null assignment into a default in their init accessor, so readers get empty or fallback values
 * rather than null.
 */
using System;
using System.Collections.Generic;

namespace Steady.Core.Api;

public sealed record ImportTotalsCheck
{
    public long OpeningCents { get; init; }
    public long ClosingCents { get; init; }
    public long DifferenceCents { get; init; }
}

public sealed record ImportSummaryInfo
{
    public int    Rows        { get; init; }
    public int    Unreadable  { get; init; }
    public int    Internal    { get; init; }
    public string? PeriodStart{ get; init; }
    public string? PeriodEnd  { get; init; }
    /// <summary>
    /// Nullable, so a missing balance stays distinct from a real zero balance.
    /// </summary>
    public long?  OpeningBalanceCents { get; init; }
    public long?  ClosingBalanceCents { get; init; }
    /// <summary>
    /// Declared non-nullable but defaulted to null!, so every creator must set it or readers will
    /// see null.
    /// </summary>
    public ImportBalanceCheck BalanceCheck { get; init; } = null!;
    public ImportTotalsCheck? TotalsCheck { get; init; }
    public string? Currency { get; init; }
    public bool HolderFound { get; init; }
}

public sealed record StatementKindInfo
{
    public string Kind { get; init; } = null!;
    public string Source { get; init => field = value ?? "none"; } = "none";
    public List<string> Reasons { get; init => field = value ?? []; } = [];
}

public sealed record ImportPreviewRow
{
    public int    Index   { get; init; }
    public string Key     { get; init => field = value ?? ""; } = "";
    public string Date    { get; init => field = value ?? ""; } = "";
    public string Time    { get; init => field = value ?? ""; } = "";
    public string Description { get; init => field = value ?? ""; } = "";
    public long   AmountCents { get; init; }
    public long?  BalanceCents { get; init; }
    public string Reference { get; init => field = value ?? ""; } = "";
    public string Hint { get; init => field = value ?? ""; } = "";
    /// <summary>
    /// Null or unset both leave Kind at ImportKinds.Skip.
    /// </summary>
    public string Kind { get; init => field = value ?? ImportKinds.Skip; } = ImportKinds.Skip;
    public string FinanceCategoryId { get; init => field = value ?? ""; } = "";
    public string CounterAccountId  { get; init => field = value ?? ""; } = "";
    public string Note { get; init => field = value ?? ""; } = "";
    public bool    Duplicate { get; init; }
}
