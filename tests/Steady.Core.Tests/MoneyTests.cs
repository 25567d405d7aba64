/*
 * Tests the money logic. It covers account totals with a ledger carry, the standing of a credit
 * card, currency formatting, the joined transaction list with its filters and per-currency sums,
 * the MoneyFiles statement import helpers, Overview ranges and chart buckets in Berlin time, and
 * CSV export. All amounts are integer cents, written with underscores, so 4_20 means 4.20.
 */
using System.Globalization;
using Steady.Core.Api;
using Steady.Core.Logic;
using Steady.Core.Models;

namespace Steady.Core.Tests;

public class MoneyTests
{
    /// <summary>
    /// The same Berlin zone that CaptureTests uses, so all test classes read local days the same
    /// way.
    /// </summary>
    private static readonly TimeZoneInfo Berlin = CaptureTests.Berlin;

    [Fact]
    public void AccountTotals_WithACarry()
    {
        var account = new AccountRecord { Id = "a", OpeningBalanceCents = 100_00 };
        var expenses = new[]
        {
            new ExpenseRecord { AccountId = "a", AmountCents = 10_00 },
            // Spent abroad: the account's own amount is what it is charged.
            new ExpenseRecord { AccountId = "a", AmountCents = 5_00, AccountAmountCents = 5_50 },
            new ExpenseRecord { AccountId = "a", AmountCents = 99_00, DeletedAt = "2026-03-01" },
            new ExpenseRecord { AccountId = "b", AmountCents = 99_00 },
        };
        var transfers = new[]
        {
            new TransferRecord { FromAccountId = "a", ToAccountId = "b", AmountCents = 20_00 },
            new TransferRecord { FromAccountId = "b", ToAccountId = "a", AmountCents = 7_00 },
            new TransferRecord { FromAccountId = "a", ToAccountId = "b", AmountCents = 50_00, DeletedAt = "2026-03-01" },
        };
        var adjustments = new[] { new AccountAdjustmentRecord { AccountId = "a", AmountCents = -2_50 } };
        var carry = new LedgerCarryAccount { Spent = 1_00, TransferredOut = 2_00, TransferredIn = 3_00, Adjusted = 4_00 };
        // Spent is 10_00, plus 5_50 (the account amount, not the 5_00 spent abroad), plus 1_00
        // from the carry, which gives 16_50. Out is 20_00 + 2_00 = 22_00, in is 7_00 + 3_00 =
        // 10_00, and adjusted is -2_50 + 4_00 = 1_50. The balance is 100_00 - 16_50 - 22_00 +
        // 10_00 + 1_50 = 73_00. Deleted records and records for account b are left out.
        Assert.Equal(new Money.Totals(16_50, 22_00, 10_00, 1_50, 73_00), Money.AccountTotals(account, expenses, transfers, adjustments, carry));
    }

    [Fact]
    public void Card_OwedCreditAndAvailable()
    {
        // The arguments are the balance and the limit. A balance of -12_00 against 500_00 owes
        // 12_00 and leaves 488_00 available, with 12_00 / 500_00 = 0.024 of the limit used.
        Assert.Equal(new Money.CardStanding(12_00, 0, 500_00, 488_00, 0.024), Money.Card(-12_00, 500_00));
        // A positive balance is credit, and it adds to what is available.
        Assert.Equal(new Money.CardStanding(0, 3_00, 500_00, 503_00, 0), Money.Card(3_00, 500_00));
        // Spending past the limit gives 0 available, and the used share stays at 1.
        Assert.Equal(new Money.CardStanding(600_00, 0, 500_00, 0, 1), Money.Card(-600_00, 500_00));
        // With no limit, the limit reads 0, and available and used share are both null.
        Assert.Equal(new Money.CardStanding(1_00, 0, 0, null, null), Money.Card(-1_00, null));
    }

    [Fact]
    public void Format_SignsAndZeroDecimalCurrencies()
    {
        // The minus sign goes before the symbol. Currency codes are matched regardless of case.
        Assert.Equal("-€1,234.50", Money.Format(-1_234_50, "EUR"));
        Assert.Equal("$0.00", Money.Format(0, "usd"));
        // TRY and CHF print their code and a no-break space, not a symbol.
        Assert.Equal("TRY\u00A012.00", Money.Format(12_00, "TRY"));
        Assert.Equal("CHF\u00A01.05", Money.Format(1_05, "chf"));
        // JPY has no decimals, so 1_500_00 cents shows as ¥1,500.
        Assert.Equal("¥1,500", Money.Format(1_500_00, "JPY"));
        Assert.Equal("-₩12.5", Money.Format(-12_50, "KRW"));
        // No code at all: the plain fallback.
        Assert.Equal(" 3.20", Money.Format(3_20, ""));
    }

    [Fact]
    public void Transactions_BuildFilterSummarize()
    {
        // Builds one list out of expenses, transfers and adjustments. The map gives account
        // currencies for rows that carry no currency of their own.
        var rows = Money.BuildTransactions(
            [
                new ExpenseRecord { Id = "e1", AccountId = "a", Merchant = "Bakery", Category = "Food", AmountCents = 4_20, Currency = "EUR", SpentAt = "2026-03-24T23:30:00.000Z" },
                new ExpenseRecord { Id = "e2", AccountId = "b", Category = "Travel", AmountCents = 30_00, Currency = "USD", SpentAt = "2026-03-20T10:00:00.000Z", Notes = "Taxi to airport" },
                new ExpenseRecord { Id = "e3", AccountId = "a", AmountCents = 1_00, Currency = "EUR", SpentAt = "someday" },
            ],
            [new TransferRecord { Id = "t1", FromAccountId = "b", ToAccountId = "a", AmountCents = 50_00, Currency = "EUR", TransferredAt = "2026-03-22T10:00:00.000Z" }],
            [
                new AccountAdjustmentRecord { Id = "j1", AccountId = "a", AmountCents = -2_00, AdjustedAt = "2026-03-21T10:00:00.000Z" },
                new AccountAdjustmentRecord { Id = "j2", AccountId = "x", AmountCents = 1_00, AdjustedAt = "2026-03-19T10:00:00.000Z" },
            ],
            new Dictionary<string, string> { ["a"] = "EUR" });
        // The rows run newest first: 24th, 22nd, 21st, 20th, 19th. The undated e3 does not appear
        // among the first five.
        Assert.Equal(["e1", "t1", "j1", "e2", "j2"], rows.Take(5).Select(r => r.Id));
        // A negative adjustment is labelled "Balance removed" and takes its currency from account
        // a.
        Assert.Equal(("Balance removed", "EUR"), (rows[2].Label, rows[2].Currency));
        // An expense with no merchant is labelled with its category. An adjustment on account x,
        // which is not in the map, gets no currency.
        Assert.Equal(("Travel", ""), (rows[3].Label, rows[4].Currency));

        // A local helper. The third filter value is always null here.
        Money.TransactionFilters Filter(string kind = "all", string? account = null, DateOnly? from = null, DateOnly? to = null, string? query = null) =>
            new(kind, account, null, from, to, query);
        // Account a keeps the rows that touch a, including the transfer into a. The undated e3 is
        // not shown.
        Assert.Equal(["e1", "t1", "j1"], Money.FilterTransactions(rows, Filter(account: "a"), Berlin).Select(r => r.Id));
        // 23:30 UTC on the 24th is the 25th in Berlin; the end day is whole.
        Assert.Equal(["e1"], Money.FilterTransactions(rows, Filter(from: new(2026, 3, 25), to: new(2026, 3, 25)), Berlin).Select(r => r.Id));
        // The query is trimmed, matched regardless of case, and searched in the notes too.
        Assert.Equal(["e2"], Money.FilterTransactions(rows, Filter(query: " AIRPORT "), Berlin).Select(r => r.Id));
        // The row with no readable date never shows.
        Assert.Equal(2, Money.FilterTransactions(rows, Filter(kind: "expense"), Berlin).Count);

        // The count takes in all six rows, including the undated one.
        var summary = Money.Summarize(rows);
        Assert.Equal(6, summary.Count);
        // EUR adds up as 4_20 + 1_00 + 50_00 - 2_00 = 53_20. The 1_00 of j2 has no currency and
        // does not appear in the totals.
        Assert.Equal(new Dictionary<string, long> { ["EUR"] = 53_20, ["USD"] = 30_00 }, summary.Totals);
        // Each total is formatted, and the totals are joined with " · ".
        Assert.Equal("€53.20 · $30.00", Money.JoinTotals(summary.Totals));
    }

    [Fact]
    public void StatementRows_CursorsMergeAndKinds()
    {
        var expenses = new[]
        {
            new ExpenseRecord { Id = "b", SpentAt = "2026-03-01T00:00:00.000Z" },
            new ExpenseRecord { Id = "a", SpentAt = "2026-03-01T00:00:00.000Z" },
            new ExpenseRecord { Id = "c", SpentAt = "2026-03-02T00:00:00.000Z" },
        };
        // Returns a (date, id) cursor for the oldest expense. On equal dates the smaller id wins,
        // so a comes before b.
        Assert.Equal(("2026-03-01T00:00:00.000Z", "a"), MoneyFiles.OldestExpense(expenses));
        Assert.Null(MoneyFiles.OldestTransfer([]));
        // Records already held win over incoming ones with the same id, so b keeps its empty
        // merchant. The repeated c is kept once.
        var merged = MoneyFiles.Merge(expenses[..1], [expenses[0] with { Merchant = "older" }, expenses[2], expenses[2]], e => e.Id);
        Assert.Equal(["b", "c"], merged.Select(e => e.Id));
        Assert.Equal("", merged[0].Merchant);

        // Only "card" is a card statement. Any other type, such as "cash", counts as an account.
        Assert.Equal(("card", "account"), (MoneyFiles.StatementKindOf("card"), MoneyFiles.StatementKindOf("cash")));
        // A negative amount offers spending first. An amount of zero gets no spending option.
        Assert.Equal(["spending", "transfer", "adjustment", "skip"], MoneyFiles.KindsFor(-1));
        Assert.Equal(["adjustment", "transfer", "skip"], MoneyFiles.KindsFor(0));
        // The label depends on kind and sign. An amount of 0 counts as incoming for transfers.
        Assert.Equal(["Money in", "Other money out", "Transfer in", "Transfer out", "Spending", "Skip"],
            new[] { ("adjustment", 1L), ("adjustment", -1L), ("transfer", 0L), ("transfer", -1L), ("spending", -1L), ("skip", 1L) }
                .Select(k => MoneyFiles.KindLabel(k.Item1, k.Item2)));

        var row = new ImportPreviewRow { Kind = "transfer", CounterAccountId = "gone" };
        // A transfer needs a counter account when its counter id is not among the known ids. A
        // skip row never needs one.
        Assert.True(MoneyFiles.NeedsCounterAccount(row, ["savings"]));
        Assert.False(MoneyFiles.NeedsCounterAccount(row with { CounterAccountId = "savings" }, ["savings"]));
        Assert.False(MoneyFiles.NeedsCounterAccount(row with { Kind = "skip" }, []));

        var categories = new[] { new FinanceCategoryRecord { Id = "food", Name = "Food" }, new FinanceCategoryRecord { Id = "other", Name = "OTHER" } };
        // Switching to spending picks a default category: "other" when it is there, "food" when it
        // is the only category, and "" when there are none.
        Assert.Equal("other", MoneyFiles.WithKind(row, "spending", categories).FinanceCategoryId);
        Assert.Equal("food", MoneyFiles.WithKind(row, "spending", categories[..1]).FinanceCategoryId);
        Assert.Equal("", MoneyFiles.WithKind(row, "spending", []).FinanceCategoryId);
        // A category the row already has is kept.
        Assert.Equal("food", MoneyFiles.WithKind(row with { FinanceCategoryId = "food" }, "spending", categories).FinanceCategoryId);
        // Skip clears the category.
        Assert.Equal(("skip", ""), (MoneyFiles.WithKind(row, "skip", categories) is var skip ? (skip.Kind, skip.FinanceCategoryId) : default));

        // An ISO date turns into dd.MM.yyyy. Any other text passes through unchanged, and null
        // gives "".
        Assert.Equal("07.03.2024", MoneyFiles.ShortDate("2024-03-07"));
        Assert.Equal("March 7", MoneyFiles.ShortDate("March 7"));
        Assert.Equal("", MoneyFiles.ShortDate(null!));
    }

    [Fact]
    public void Overview_RangesBucketsAndMembership()
    {
        // Tuesday 2026-03-31, 10:00 in Berlin (summer time since the 29th).
        var now = new DateTimeOffset(2026, 3, 31, 8, 0, 0, TimeSpan.Zero);
        // Local midnight of the given day, using Berlin's offset at noon on that day, so the clock
        // change does not shift it.
        DateTimeOffset Local(int month, int day) => new(2026, month, day, 0, 0, 0, Berlin.GetUtcOffset(new DateTime(2026, month, day, 12, 0, 0)));
        // The ranges are half open. The week runs from six days before today up to the next local
        // midnight.
        Assert.Equal((Local(3, 25), Local(4, 1)), Overview.Bounds(Overview.Range7d, now, Berlin));
        Assert.Equal((Local(3, 1), Local(4, 1)), Overview.Bounds(Overview.RangeMonth, now, Berlin));
        Assert.Equal((Local(2, 1), Local(3, 1)), Overview.Bounds(Overview.RangeLastMonth, now, Berlin));
        // Three months runs from 1 January, at the winter offset of +1, to the end of today.
        Assert.Equal((new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.FromHours(1)), Local(4, 1)), Overview.Bounds(Overview.Range3m, now, Berlin));

        var week = Overview.Buckets(Overview.Range7d, now, CultureInfo.InvariantCulture, Berlin);
        // Seven daily buckets with two-letter invariant day names, ending with today, Tuesday.
        Assert.Equal(["We", "Th", "Fr", "Sa", "Su", "Mo", "Tu"], week.Select(b => b.Label));
        // The day the clocks change is 23 hours long.
        Assert.Equal(TimeSpan.FromHours(23), week[4].End - week[4].Start);
        // A week that holds the 25-hour day (2025-10-26) still has seven buckets, ending today.
        var autumn = Overview.Buckets(Overview.Range7d, new DateTimeOffset(2025, 10, 28, 9, 0, 0, TimeSpan.Zero), CultureInfo.InvariantCulture, Berlin);
        // The 25-hour day still makes exactly seven buckets, and the last one is the Tuesday.
        Assert.Equal((7, "Tu"), (autumn.Count, autumn[^1].Label));
        var quarter = Overview.Buckets(Overview.Range3m, now, CultureInfo.InvariantCulture, Berlin);
        // Weekly buckets: 1 January plus 12 × 7 = 84 days gives 26 March, so there are 13 buckets.
        Assert.Equal((13, "Jan 1", "Mar 26"), (quarter.Count, quarter[0].Label, quarter[^1].Label));
        // February 2026 has 28 days, with one bucket for each.
        Assert.Equal(28, Overview.Buckets(Overview.RangeLastMonth, now, CultureInfo.InvariantCulture, Berlin).Count);

        // 21:59:59Z on the 31st is 23:59:59 in Berlin, which is still today. 22:00Z is midnight on
        // 1 April, which is outside.
        Assert.True(Overview.InRange("2026-03-31T21:59:59.000Z", Overview.Range7d, now, Berlin));
        Assert.False(Overview.InRange("2026-03-31T22:00:00.000Z", Overview.Range7d, now, Berlin));
        // A text that is not a date is never in range.
        Assert.False(Overview.InRange("not a date", Overview.RangeMonth, now, Berlin));
        // Any range id that is not known is labelled as the three-month range.
        Assert.Equal("LAST THREE MONTHS", Overview.Label("anything"));
    }

    [Fact]
    public void Csv_NeutralisesQuotesAndJoinsWithCrlf()
    {
        // Cells that start with =, @, + or a tab get a leading apostrophe, while "-12.50" stays as
        // it is. Cells holding commas, quotes or newlines are quoted, with any quotes doubled.
        // Dates come out as MM/dd/yyyy, bools in lower case, and null as empty. Rows are joined
        // with CRLF, with none after the last row.
        var csv = Csv.ToCsv(
        [
            ["Date", "Merchant", "Amount", "Note"],
            [new DateOnly(2026, 3, 1), "=HYPERLINK(\"x\")", -12.5m, "line one\nline two"],
            [null, "-12.50", true, "+1-2"],
            ["@me", "\tTab", 1.5, "a,b"],
        ]);
        Assert.Equal(
            "Date,Merchant,Amount,Note\r\n" +
            "03/01/2026,\"'=HYPERLINK(\"\"x\"\")\",-12.5,\"line one\nline two\"\r\n" +
            ",-12.50,true,'+1-2\r\n" +
            "'@me,'\tTab,1.5,\"a,b\"",
            csv);
    }
}
