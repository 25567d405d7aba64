using Steady.Core.Api;
using Steady.Core.Models;

namespace Steady.Core.Logic;

public static class MoneyFiles
{
  /// <remarks>
  /// The oldest record by its sort key, then by id: the keyset cursor an
  /// "older" read resumes below. Null while there are no records.
  /// </remarks>
  public static (string At, string Id)? OldestCursor<T>(IEnumerable<T> records, Func<T, string> at, Func<T, string> id)
  {
    var found = false;
    var oldest = default(T)!;
    // Ordinal comparison keeps the order independent of culture; the id breaks ties between
    // records with the same sort key, so the cursor is a total order.
    foreach (var record in records)
      if (!found || string.CompareOrdinal(at(record), at(oldest)) < 0 ||
          (at(record) == at(oldest) && string.CompareOrdinal(id(record), id(oldest)) < 0))
      {
        oldest = record;
        found = true;
      }
    // With no records the flag stays false and null comes back, so the unset default is never
    // read.
    return found ? (at(oldest), id(oldest)) : null;
  }

  public static (string SpentAt, string Id)? OldestExpense(IEnumerable<ExpenseRecord> expenses)
      => OldestCursor(expenses, e => e.SpentAt, e => e.Id);
  public static (string TransferredAt, string Id)? OldestTransfer(IEnumerable<TransferRecord> transfers)
      => OldestCursor(transfers, t => t.TransferredAt, t => t.Id);

  /// <remarks>
  /// The live set for one request: synced records first, opened ones only for
  /// ids the synced set does not hold. Synced rows win outright.
  /// </remarks>
  public static List<T> Merge<T>(IEnumerable<T> synced, IEnumerable<T> older, Func<T, string> id)
  {
    // Synced rows come first and are never replaced by an older copy with the same id.
    var merged = synced.ToList();
    var seen = merged.Select(id).ToHashSet();
    // Add returns false for an id already present, which also drops duplicates within the older
    // rows themselves.
    merged.AddRange(older.Where(record => seen.Add(id(record))));
    return merged;
  }

  /// <remarks>
  /// The kind of statement a row is filed under: a card, or an account for
  /// any other type.
  /// </remarks>
  public static string StatementKindOf(string accountType)
    => accountType == AccountTypes.Card ? "card" : "account";

  /// <remarks>
  /// The ways out of a bank row, in the form's order. Money out may be
  /// spending; money in may not.
  /// </remarks>
  public static IReadOnlyList<string> KindsFor(long amountCents)
      => amountCents >= 0
          ? [ImportKinds.Adjustment, ImportKinds.Transfer, ImportKinds.Skip]
          : [ImportKinds.Spending, ImportKinds.Transfer, ImportKinds.Adjustment, ImportKinds.Skip];

  /// <summary>
  /// Zero counts as money in, matching KindsFor, which offers no spending for it.
  /// </summary>
  public static string KindLabel(string kind, long amountCents) => (kind, moneyIn: amountCents >= 0) switch
  {
    (ImportKinds.Spending, _) => "Spending",
    (ImportKinds.Adjustment, true) => "Money in",
    (ImportKinds.Adjustment, false) => "Other money out",
    (ImportKinds.Transfer, true) => "Transfer in",
    (ImportKinds.Transfer, false) => "Transfer out",
    _ => "Skip",
  };

  /// <remarks>A transfer needs some other account of its own to mirror.</remarks>
  public static bool NeedsCounterAccount(ImportPreviewRow row, IReadOnlyCollection<string> counterAccountIds)
      => row.Kind == ImportKinds.Transfer && !counterAccountIds.Contains(row.CounterAccountId);

  /// <remarks>
  /// Every way of making an expense row also settles its category, so the two
  /// stay one decision whichever control moved first. An expense keeps the
  /// category it already had; one with none takes the category named "other",
  /// else the first one.
  /// </remarks>
  public static ImportPreviewRow WithKind(ImportPreviewRow row, string kind, IReadOnlyList<FinanceCategoryRecord> categories)
  {
    // A row that is not spending, or already has a category, only changes kind; its category is
    // left as is.
    if (kind != ImportKinds.Spending || row.FinanceCategoryId.Length > 0) return row with { Kind = kind };
    var toCategory = categories.FirstOrDefault(c => c.Name.Equals("other", StringComparison.OrdinalIgnoreCase))
        ?? categories.FirstOrDefault();
    // With no categories at all the row gets an empty category id.
    return row with { Kind = kind, FinanceCategoryId = toCategory?.Id ?? "" };
  }

  /// <summary>
  /// yyyy-MM-dd as dd.MM.yyyy, by hand. Anything else is returned as it is,
  /// and a missing date as an empty string.
  /// </summary>
  public static string ShortDate(string date)
  {
    var parts = (date ?? "").Split('-');
    // Only the number of dash-separated parts is checked, so any three-part text is reordered,
    // e.g. "2024-03-07" becomes "07.03.2024".
    return parts.Length != 3 ? date ?? "" : $"{parts[2]}.{parts[1]}.{parts[0]}";
  }
}

/// <summary>
/// Rows below the synced set, read from the server a page at a time when the
/// bottom is reached. They are kept only while the synced set they were read
/// against is unchanged. A caller holds one of these per source rather than
/// filtering one list afterwards.
/// </summary>
public sealed class OlderRecords<T> where T : class
{
  /// <summary>
  /// Rows asked of the server per read.
  /// </summary>
  private const int PageSize = 100;

  private readonly bool _ascending;

  public OlderRecords(string kind, Func<T, string> at, Func<T, string> id, Func<T, string> version, bool ascending = false)
  {
    Kind = kind;
    _at = at;
    _id = id;
    _version = version;
    _ascending = ascending;
  }

  public string Kind { get; }
  public bool Loading { get; private set; }
  public string? Error { get; private set; }

  /// <summary>
  /// Opened rows are returned only while the synced set has the signature they were read against;
  /// after any change an empty list comes back.
  /// </summary>
  public IReadOnlyList<T> For(IReadOnlyCollection<T> synced)
    => Signature(synced) == _basis ? _records : [];

  /// <remarks>
  /// Rows the server said this source has, less what is already open. Zero
  /// once the whole backlog is in.
  /// </remarks>
  public long Remaining(IReadOnlyCollection<T> synced, long onServer)
  {
    var opened = For(synced);
    // The server total less what is open, never below zero, e.g. 250 on the server with 100 open
    // leaves 150.
    return Signature(synced) == _basis && _done ? 0 : Math.Max(0, onServer - opened.Count);
  }

  /// <remarks>
  /// A record that is gone is no longer part of the opened rows, so the next
  /// read does not anchor below it.
  /// </remarks>
  public void Forget(string recordId)
      => _records = _records.Where(record => _id(record) != recordId).ToList();

  /// <remarks>
  /// Whether another read may return rows: false once the server reported no
  /// more for the current synced set.
  /// </remarks>
  public bool MayHaveMore(IReadOnlyCollection<T> synced)
    => Signature(synced) == _basis && !_done;

  /// <remarks>
  /// Whether the open rows belong to the current synced set. False means a
  /// sync ran since they were loaded, so they are not shown and are not
  /// counted either.
  /// </remarks>
  public bool LoadedFor(IReadOnlyCollection<T> synced)
    => Signature(synced) == _basis;

  /// <remarks>
  /// The list to show and to total: synced rows verbatim, then the opened
  /// rows for any the synced set does not hold.
  /// </remarks>
  public List<T> Merged(IReadOnlyCollection<T> synced)
  {
    // Ordinal matching, so ids differing only in case count as distinct.
    var known = synced.Select(_id).ToHashSet(StringComparer.Ordinal);
    var merged = new List<T>(synced);
    merged.AddRange(For(synced).Where(record => !known.Contains(_id(record))));
    return merged;
  }

  /// <summary>
  /// Reads the next page below the loaded rows. False when a read is already
  /// running or the read failed; Error then describes the failure so the
  /// caller does not have to classify one.
  /// </summary>
  public async Task<bool> LoadMoreAsync(IReadOnlyCollection<T> synced, Func<(string At, string Id)?, int, Task<HistoryPage<T>>> fetch)
  {
    // A second call while one runs returns false at once and leaves Error untouched.
    if (Loading) return false;
    Loading = true;
    // Cleared at the start so a past failure is not shown during a new read.
    Error = "";
    try
    {
      var basis = Signature(synced);
      // Rows read against an earlier synced set are dropped rather than kept under a new basis.
      var held = basis == _basis ? _records : [];
      // The cursor covers synced and held rows together, so the next page starts below everything
      // already shown.
      var page = await fetch(Edge([.. synced, .. held]), PageSize);
      // Read again after the fetch, so a record forgotten while it ran is not put back.
      held = basis == _basis ? _records : [];
      var known = synced.Select(_id).Concat(held.Select(_id)).ToHashSet(StringComparer.Ordinal);
      // Page rows whose id is already synced or held are left out, so overlap between pages does
      // not duplicate rows.
      _records = [.. held, .. page.Records.Where(record => !known.Contains(_id(record)))];
      _done = !page.HasMore;
      // The basis is set only after a successful read, so a failed read keeps the previous rows
      // and state.
      _basis = basis;
      return true;
    }
    catch (Exception e) when (e is ApiException or OfflineException or SessionExpiredException
        or HttpRequestException or TaskCanceledException)
    {
      Error = "More could not be loaded. Try again.";
      return false;
    }
    finally
    {
      Loading = false;
    }
  }

  private readonly Func<T, string> _at;
  private readonly Func<T, string> _id;
  private readonly Func<T, string> _version;
  private long _basis;
  private List<T> _records = [];
  private bool _done;

  /// <remarks>
  /// The boundary record of a set by sort key, then by id: the oldest, or the
  /// newest when the listing is ascending. Null for an empty set.
  /// </remarks>
  public (string, string)? Edge(IEnumerable<T> records)
  {
    T? edge = null;
    foreach (var record in records)
    {
      if (edge is null) { edge = record; continue; }
      var order = string.CompareOrdinal(_at(record), _at(edge));
      if (order == 0) order = string.CompareOrdinal(_id(record), _id(edge));
      // With ascending order the newest record wins, so the edge is the last row of the listing
      // either way.
      if (_ascending ? order > 0 : order < 0) edge = record;
    }
    return edge is null ? null : (_at(edge), _id(edge));
  }

  private long Signature(IReadOnlyCollection<T> synced)
  {
    // Starting from the count means two sets that differ only in size also give different
    // signatures.
    var seed = (long)synced.Count;
    foreach (var record in synced)
      seed += (uint)HashCode.Combine(_id(record), _version(record)) * 2654435761L;
    return seed;
  }
}
