using System.Globalization;
using System.Text.RegularExpressions;

namespace Steady.Core.Logic;

/// <summary>
/// The ledger arithmetic. The balance equation is <c>Balance = Opening &minus; Spent &minus;
/// transfers out + transfers in + Adjusted</c>; <see cref="AccountTotals"/> reports one balance per account.
/// Amounts are integral minor units, formatted by <see cref="Format"/> / <see cref="CurrencySymbols"/>.
/// Also carries the merged transaction feed (spending, transfers out, adjustments):
/// <see cref="BuildTransactions"/>, <see cref="FilterTransactions"/>, <see cref="Summarize"/>.
/// </summary>
public static partial class Money
{
    public sealed record Totals(long Spent, long TransferredOut, long TransferredIn, long Adjusted, long Balance);

    public static Totals AccountTotals(
        Models.AccountRecord account,
        IEnumerable<Models.ExpenseRecord> expenses,
        IEnumerable<Models.TransferRecord> transfers,
        IEnumerable<Models.AccountAdjustmentRecord> adjustments,
        Models.LedgerCarryAccount? carry = null)
    {
        // When an account-side amount is present it wins over the expense's own amount, so
        // spending in another currency is charged in the account's units.
        long spent = expenses.Where(e => e.AccountId == account.Id && e.DeletedAt is null)
                             .Sum(e => e.AccountAmountCents ?? e.AmountCents) + (carry?.Spent ?? 0);
        // Transfers are filtered once and reused for both legs, so a transfer from an account to
        // itself counts as both sent and received and nets to zero.
        var effective = transfers.Where(t => t.DeletedAt is null).ToList();
        long sent = effective.Where(t => t.FromAccountId == account.Id).Sum(t => t.AmountCents) + (carry?.TransferredOut ?? 0);
        long received = effective.Where(t => t.ToAccountId == account.Id).Sum(t => t.AmountCents) + (carry?.TransferredIn ?? 0);
        long adjusted = adjustments.Where(a => a.AccountId == account.Id && a.DeletedAt is null).Sum(a => a.AmountCents) + (carry?.Adjusted ?? 0);
        // Carry-forward values were already folded into each component above, so the balance
        // includes them exactly once.
        long balance = account.OpeningBalanceCents - spent - sent + received + adjusted;
        return new Totals(spent, sent, received, adjusted, balance);
    }

    // ---- Card standing --------------------------------------------------------

    /// <summary>
    /// A credit card's standing. The balance equation treats a card as an account like any other, so
    /// in minor units a balance is <em>negative</em> exactly when the card is owed; here both sides are
    /// unsigned. <c>UsedRatio</c> and <c>Available</c> are null when no limit is recorded.
    /// </summary>
    public sealed record CardStanding(long Owed, long Credit, long Limit, long? Available, double? UsedRatio);

    public static CardStanding Card(long balanceCents, long? creditLimitCents)
    {
        // Exactly one of owed and credit is non-zero: balance -1200 gives owed 1200 and credit 0;
        // balance 300 gives owed 0 and credit 300.
        long owed = Math.Max(0, -balanceCents);  // negative balance == owed
        long credit = Math.Max(0, balanceCents);
        long limit = Math.Max(0, creditLimitCents ?? 0);
        // Available credit is the unused limit plus any positive balance: limit 50000, owed 0,
        // credit 2000 gives 52000; owed above the limit clamps the first part to 0.
        long? available = limit <= 0 ? null : Math.Max(0, limit - owed) + credit;
        // The ratio is capped at 1, so a card owed 60000 on a 50000 limit reports 1.0, not 1.2; a
        // zero or negative limit yields null rather than dividing by zero.
        double? ratio = limit <= 0 ? null : Math.Min(1, owed / (double)limit);
        return new CardStanding(owed, credit, limit, available, ratio);
    }

    /// <summary>
    /// Integral minor units to a display string: the currency's <see cref="CurrencySymbols"/> glyph (or
    /// ISO-code fallback) plus a grouped amount — two decimals for ordinary currencies, none for the zero-decimal
    /// ones (JPY, KRW, VND, …).
    /// </summary>
    public static string Format(long amountCents, string currency)
    {
        // Dividing by 100 assumes two minor digits; a zero-decimal currency therefore still shows
        // its value over 100 (1500 minor units print as 15, not 1500).
        decimal value = amountCents / 100m;
        try
        {
            string sym = CurrencySymbols.For(currency);
            string amount = Math.Abs(value).ToString(
                CurrencySymbols.ZeroDecimal(currency) ? "#,0.##" : "#,0.00", CultureInfo.InvariantCulture);
            return (value < 0 ? "-" : "") + sym + amount;
        }
        catch
        {
            // The fallback always prints two decimals after the ISO code, whatever the currency's
            // decimal count.
            return currency + " " + value.ToString("0.00", CultureInfo.InvariantCulture);
        }
    }

    // ---- Voice --------------------------------------------------------------

    [GeneratedRegex(@"\s*(?:(?<![A-Za-z0-9_])new task(?![A-Za-z0-9_])|(?<![A-Za-z0-9_])next task(?![A-Za-z0-9_])|(?<![A-Za-z0-9_])yeni görev(?![A-Za-z0-9_])|(?<![A-Za-z0-9_])sıradaki görev(?![A-Za-z0-9_])|(?<![A-Za-z0-9_])neue aufgabe(?![A-Za-z0-9_])|(?<![A-Za-z0-9_])nächste aufgabe(?![A-Za-z0-9_])|\n+)\s*", RegexOptions.IgnoreCase)]
    private static partial Regex VoiceSplit();

    /// <summary>
    /// Split a dictated recording on its spoken separators — &ldquo;new task&rdquo; / &ldquo;next task&rdquo; /
    /// &ldquo;yeni görev&rdquo; / &ldquo;sıradaki görev&rdquo; / &ldquo;neue Aufgabe&rdquo; /
    /// &ldquo;nächste Aufgabe&rdquo; (whole-word, case-insensitive) or a line break — into individual captures.
    /// </summary>
    public static List<string> SplitVoiceCapture(string text)
    {
        // Consecutive or trailing separators leave empty pieces; trimming and dropping them means
        // "buy milk new task new task call mum" yields just two captures.
        return VoiceSplit().Split(text)
            .Select(item => item.Trim())
            .Where(item => item.Length > 0)
            .ToList();
    }

    // ---- Transactions -------------------------------------------------------

    /// <summary>
    /// One normalized row of the merged transaction feed: kind is
    /// <c>expense</c> | <c>transfer</c> | <c>adjustment</c>. Amount numeric (minor units), OccurredAt an ISO-8601
    /// string. Unset link fields are null.
    /// </summary>
    public sealed record Transaction(
        string Id, string Kind, string Label, string? AccountId, string? FromAccountId, string? ToAccountId,
        string? Category, long AmountCents, string? Currency, string OccurredAt, string? Notes);

    /// <summary>
    /// Merge ledger records into one feed sorted newest first (<c>date-desc</c>). Adjustments carry no
    /// currency of their own (the feed takes their account's currency when known, else blanks it);
    /// expenses keep their own.
    /// </summary>
    public static List<Transaction> BuildTransactions(
        IEnumerable<Models.ExpenseRecord> expenses,
        IEnumerable<Models.TransferRecord> transfers,
        IEnumerable<Models.AccountAdjustmentRecord> adjustments,
        IReadOnlyDictionary<string, string>? accountCurrencies = null)
    {
        var rows = new List<Transaction>();
        foreach (var e in expenses)
            rows.Add(new Transaction(e.Id, "expense", string.IsNullOrEmpty(e.Merchant) ? (string.IsNullOrEmpty(e.Category) ? "Spending" : e.Category) : e.Merchant,
                e.AccountId, null, null, e.Category, e.AmountCents, e.Currency, e.SpentAt, e.Notes));
        foreach (var t in transfers)
            rows.Add(new Transaction(t.Id, "transfer", "Account transfer", null, t.FromAccountId, t.ToAccountId,
                null, t.AmountCents, t.Currency, t.TransferredAt, t.Notes));
        foreach (var a in adjustments)
            rows.Add(new Transaction(a.Id, "adjustment", a.AmountCents >= 0 ? "Balance added" : "Balance removed",
                a.AccountId, null, null, null, a.AmountCents,
                accountCurrencies != null && accountCurrencies.TryGetValue(a.AccountId, out var cur) ? cur : "",
                a.AdjustedAt, a.Note));
        // Rows with an unparsable timestamp take whatever order the NaN key gives them; the filter
        // below drops them.
        return rows.OrderByDescending(row => Models.Iso.Ms(row.OccurredAt)).ToList();
    }

    /// <summary>
    /// Narrow the feed by kind, account (any leg), category, a date range (calendar days in the given time
    /// zone, endpoints inclusive), and a free-text query over label + category + notes.
    /// </summary>
    public sealed record TransactionFilters(
        string Kind = "all", string? AccountId = null, string? Category = null,
        DateOnly? From = null, DateOnly? To = null, string? Query = null);

    public static List<Transaction> FilterTransactions(IEnumerable<Transaction> rows, TransactionFilters filters, TimeZoneInfo? zone = null)
    {
        zone ??= TimeZoneInfo.Local;
        string query = (filters.Query ?? "").Trim().ToLowerInvariant();
        // The month is passed zero-based, hence the minus one; the range starts at local midnight
        // of the From day in the given zone.
        long? from = filters.From is { } f ? Models.JsDate.FromLocalParts(f.Year, f.Month - 1, f.Day, 0, 0, 0, 0, zone).GetTime() : null;
        // The end bound is the last millisecond of the To day, which keeps the whole day
        // inclusive.
        long? to = filters.To is { } t ? Models.JsDate.FromLocalParts(t.Year, t.Month - 1, t.Day, 23, 59, 59, 999, zone).GetTime() : null;

        return rows.Where(row =>
        {
            if (filters.Kind != "all" && row.Kind != filters.Kind) return false;
            // An account matches on any leg, so filtering by account shows transfers both into and
            // out of it.
            if (!string.IsNullOrEmpty(filters.AccountId) && row.AccountId != filters.AccountId && row.FromAccountId != filters.AccountId && row.ToAccountId != filters.AccountId) return false;
            if (!string.IsNullOrEmpty(filters.Category) && row.Category != filters.Category) return false;
            double ms = Models.Iso.Ms(row.OccurredAt);
            // A row whose date cannot be parsed is always excluded, even when no date range is
            // set.
            if (double.IsNaN(ms)) return false;
            if (from is { } fromMs && ms < fromMs) return false;
            if (to is { } toMs && ms > toMs) return false;
            if (query.Length > 0)
            {
                // Empty parts are skipped before joining, so the query cannot match the separator
                // spaces of absent fields; both sides are lower-cased invariantly.
                string haystack = string.Join(" ", new[] { row.Label, row.Category, row.Notes }.Where(s => !string.IsNullOrEmpty(s))).ToLowerInvariant();
                if (!haystack.Contains(query)) return false;
            }
            return true;
        }).ToList();
    }

    public sealed record TransactionSummary(int Count, Dictionary<string, long> Totals);

    /// <summary>Sum visible rows by currency (rows without a currency add only to the count).</summary>
    public static TransactionSummary Summarize(IEnumerable<Transaction> rows)
    {
        var totals = new Dictionary<string, long>();
        int count = 0;
        foreach (var row in rows)
        {
            count++;
            if (!string.IsNullOrEmpty(row.Currency))
                totals[row.Currency] = totals.GetValueOrDefault(row.Currency) + row.AmountCents;
        }
        return new TransactionSummary(count, totals);
    }

    /// <summary>Render a currency→amount map as <c>$12.50 · PLN 3.00</c>, in the order given.</summary>
    public static string JoinTotals(IEnumerable<KeyValuePair<string, long>> totals) =>
        string.Join(" · ", totals.Select(pair => Format(pair.Value, pair.Key)));
}
