// Stand-in for the Life Anchor service: statement preview and import. It reads delimited text
// only (.csv, .tsv, .txt with comma, semicolon or tab); PDF, spreadsheet, MT940, OFX and the other
// formats the client offers are refused with 415.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Steady.Core.Api;
using Steady.Core.Json;
using Steady.Core.Logic;
using Steady.Core.Models;

namespace Steady.Stubs.LifeAnchor;

public static class StatementImport
{
    private static readonly string[] Delimited = [".csv", ".tsv", ".txt"];

    public static ImportPreview Preview(Account account, byte[] bytes, string fileName, string? accountId,
        ImportMapping? mapping, string? statementKind)
    {
        if (!Delimited.Contains(Path.GetExtension(fileName).ToLowerInvariant()))
            throw new ActionError(415, "unsupported_format", "This stand-in reads only .csv, .tsv and .txt statements.");
        var grid = Grid(Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF'));
        var target = account.State.Accounts.FirstOrDefault(a => a.Id == accountId);
        var chosen = statementKind ?? mapping?.StatementKind;
        var kind = chosen is { Length: > 0 }
            ? new StatementKindInfo { Kind = chosen, Source = "chosen" }
            : target is not null
                ? new StatementKindInfo { Kind = MoneyFiles.StatementKindOf(target.Type), Source = "account" }
                : new StatementKindInfo { Kind = "account" };
        var preview = new ImportPreview
        {
            FileName = fileName,
            Signature = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(),
            Grid = grid,
            AccountId = target?.Id ?? "",
            StatementKind = kind,
            KindMismatch = target is not null && chosen is { Length: > 0 } && MoneyFiles.StatementKindOf(target.Type) != chosen,
            Summary = new ImportSummaryInfo { BalanceCheck = new ImportBalanceCheck(), Currency = target?.Currency },
        };
        if (mapping is null)
            return preview with { NeedsMapping = grid.Count > 0 };

        var rows = new List<ImportPreviewRow>();
        var unreadable = 0;
        for (var index = mapping.HeaderRow + 1; index < grid.Count; index++)
        {
            var line = grid[index];
            string Cell(string role) => mapping.Columns.IndexOf(role) is var at and >= 0 && at < line.Count ? line[at].Trim() : "";
            var date = ReadDate(Cell("date"), mapping.DateOrder);
            var amount = ReadCents(Cell("amount"));
            if (date is null || amount is null) { unreadable++; continue; }
            var cents = mapping.SpendingSign == "positive" ? -amount.Value : amount.Value;
            var row = new ImportPreviewRow
            {
                Index = index,
                Date = date,
                Time = Cell("time"),
                Description = Cell("description"),
                AmountCents = cents,
                BalanceCents = ReadCents(Cell("balance")),
                Reference = Cell("reference"),
                Kind = cents < 0 ? ImportKinds.Spending : ImportKinds.Adjustment,
            };
            rows.Add(row with { Key = RowKey(row), Duplicate = target is not null && Holds(account.State, target.Id, row) });
        }
        return preview with { Mapping = mapping, Rows = rows, Summary = Summarize(rows, unreadable, target?.Currency) };
    }

    /// <summary>Period, balances and the balance check, read in date order whichever way the
    /// statement lists its rows.</summary>
    private static ImportSummaryInfo Summarize(List<ImportPreviewRow> rows, int unreadable, string? currency)
    {
        var ordered = rows.Count > 1 && string.CompareOrdinal(rows[0].Date, rows[^1].Date) > 0
            ? Enumerable.Reverse(rows).ToList() : rows;
        var (checkedPairs, mismatches) = (0, 0);
        for (var i = 1; i < ordered.Count; i++)
            if (ordered[i - 1].BalanceCents is { } previous && ordered[i].BalanceCents is { } balance)
            {
                checkedPairs++;
                if (previous + ordered[i].AmountCents != balance) mismatches++;
            }
        long? opening = ordered.FirstOrDefault()?.BalanceCents is { } first ? first - ordered[0].AmountCents : null;
        var closing = ordered.LastOrDefault()?.BalanceCents;
        return new ImportSummaryInfo
        {
            Rows = rows.Count,
            Unreadable = unreadable,
            PeriodStart = ordered.FirstOrDefault()?.Date,
            PeriodEnd = ordered.LastOrDefault()?.Date,
            OpeningBalanceCents = opening,
            ClosingBalanceCents = closing,
            BalanceCheck = new ImportBalanceCheck { Checked = checkedPairs, Mismatches = mismatches },
            TotalsCheck = opening is { } o && closing is { } c
                ? new ImportTotalsCheck { OpeningCents = o, ClosingCents = c, DifferenceCents = c - (o + rows.Sum(r => r.AmountCents)) }
                : null,
            Currency = currency,
        };
    }

    private static string RowKey(ImportPreviewRow row) => Convert.ToHexString(SHA256.HashData(
        Encoding.UTF8.GetBytes($"{row.Index}|{row.Date}|{row.Time}|{row.AmountCents}|{row.Description}")))[..16].ToLowerInvariant();

    /// <summary>The account already holds a record for that day with the same effect on its balance.</summary>
    private static bool Holds(SteadyState state, string accountId, ImportPreviewRow row)
    {
        static string Day(string at) => at.Length >= 10 ? at[..10] : at;
        return state.Expenses.Any(e => e.AccountId == accountId && Day(e.SpentAt) == row.Date && -e.AmountCents == row.AmountCents)
            || state.AccountAdjustments.Any(a => a.AccountId == accountId && Day(a.AdjustedAt) == row.Date && a.AmountCents == row.AmountCents)
            || state.Transfers.Any(t => Day(t.TransferredAt) == row.Date &&
                (t.FromAccountId == accountId && -t.AmountCents == row.AmountCents || t.ToAccountId == accountId && t.AmountCents == row.AmountCents));
    }

    /// <summary>Rows split on the delimiter the first line uses most; double quotes group a cell.</summary>
    private static List<List<string>> Grid(string text)
    {
        var lines = text.Split('\n').Select(l => l.TrimEnd('\r')).Where(l => l.Trim().Length > 0).ToList();
        if (lines.Count == 0) return [];
        var delimiter = new[] { '\t', ';', ',' }.MaxBy(d => lines[0].Count(c => c == d));
        return lines.Select(line =>
        {
            var cells = new List<string>();
            var cell = new StringBuilder();
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                var ch = line[i];
                if (quoted && ch == '"' && i + 1 < line.Length && line[i + 1] == '"') { cell.Append('"'); i++; }
                else if (ch == '"') quoted = !quoted;
                else if (ch == delimiter && !quoted) { cells.Add(cell.ToString()); cell.Clear(); }
                else cell.Append(ch);
            }
            cells.Add(cell.ToString());
            return cells;
        }).ToList();
    }

    /// <summary>A day in the mapping's order (dmy, mdy or ymd), with ., / or - between the parts.</summary>
    private static string? ReadDate(string text, string order)
    {
        var parts = text.Split(['.', '/', '-'], StringSplitOptions.TrimEntries);
        if (parts.Length != 3 || !parts.All(p => p.Length > 0 && p.All(char.IsAsciiDigit))) return null;
        var (y, m, d) = order switch
        {
            "ymd" => (parts[0], parts[1], parts[2]),
            "mdy" => (parts[2], parts[0], parts[1]),
            _ => (parts[2], parts[1], parts[0]),
        };
        var year = int.Parse(y) is var n && y.Length == 2 ? 2000 + n : int.Parse(y);
        return DateOnly.TryParseExact($"{year:0000}-{int.Parse(m):00}-{int.Parse(d):00}", "yyyy-MM-dd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
    }

    /// <summary>An amount in cents: the last '.' or ',' followed by one or two digits is the
    /// decimal mark, any other is grouping; a leading minus or surrounding parentheses make it
    /// negative.</summary>
    private static long? ReadCents(string text)
    {
        var negative = text.Contains('-') || text.StartsWith('(');
        var digits = new string(text.Where(c => char.IsAsciiDigit(c) || c is '.' or ',').ToArray());
        if (!digits.Any(char.IsAsciiDigit)) return null;
        var mark = digits.LastIndexOfAny(['.', ',']);
        var hasDecimals = mark >= 0 && digits.Length - mark - 1 is 1 or 2;
        var whole = new string((hasDecimals ? digits[..mark] : digits).Where(char.IsAsciiDigit).ToArray());
        var fraction = hasDecimals ? digits[(mark + 1)..].PadRight(2, '0') : "00";
        if (!long.TryParse(whole.Length > 0 ? whole : "0", out var units)) return null;
        var cents = units * 100 + long.Parse(fraction);
        return negative ? -cents : cents;
    }

    /// <summary>One chunk of a money.import: each row becomes the ledger record its kind names.
    /// Chunks sharing an id add to one import, and an empty accountId opens an account named
    /// after the file.</summary>
    public static ActivityRecord Import(Account account, JsonObject body, string iso)
    {
        string Text(string key) => ActionHandler.Str(body, key);
        var id = Text("id");
        if (id.Length == 0) throw new ActionError(400, "invalid_action", "The import has no id.");
        var existing = account.Imports.FirstOrDefault(i => i.Id == id);
        var state = account.State;
        var accountId = existing?.AccountId ?? Text("accountId");
        var created = accountId.Length == 0;
        if (created)
        {
            var currency = Regions.DefaultCurrency(state.Settings.Currency, null!, state.Accounts.Select(a => a.Currency));
            var opened = new AccountRecord
            {
                Id = Ids.New("account"),
                Name = Path.GetFileNameWithoutExtension(Text("fileName")) is { Length: > 0 } name ? name : "Imported account",
                Type = Text("statementKind") == "card" ? AccountTypes.Card : AccountTypes.Bank,
                Currency = currency,
                OpeningBalanceCents = body["openingBalanceCents"]?.GetValue<long>() ?? 0,
                CreatedAt = iso,
                UpdatedAt = iso,
            };
            state = state with { Accounts = [opened, .. state.Accounts] };
            accountId = opened.Id;
        }
        var target = state.Accounts.FirstOrDefault(a => a.Id == accountId)
            ?? throw new ActionError(404, "not_found", "The import's account wasn't found.");

        var rows = body["rows"]?.Deserialize<List<ImportPreviewRow>>(SteadyJson.Options) ?? [];
        var made = new List<string>(created ? [accountId] : []);
        var skipped = 0;
        foreach (var row in rows)
        {
            var at = row.Date + "T" + (row.Time is { Length: > 0 } t ? (t.Length == 5 ? t + ":00" : t) : "00:00:00") + ".000Z";
            switch (row.Kind)
            {
                case ImportKinds.Spending:
                    var category = state.FinanceCategories.FirstOrDefault(c => c.Id == row.FinanceCategoryId);
                    var expense = new ExpenseRecord
                    {
                        Id = Ids.New("expense"), AccountId = accountId, FinanceCategoryId = row.FinanceCategoryId,
                        AmountCents = -row.AmountCents, Currency = target.Currency, Merchant = row.Description,
                        Category = category?.Name ?? "", SpentAt = at, CreatedAt = iso, UpdatedAt = iso,
                    };
                    state = state with { Expenses = [expense, .. state.Expenses] };
                    made.Add(expense.Id);
                    break;
                case ImportKinds.Transfer:
                    if (!state.Accounts.Any(a => a.Id == row.CounterAccountId && a.Id != accountId))
                        throw new ActionError(400, "invalid_action", "A transfer row needs another account.");
                    var outgoing = row.AmountCents < 0;
                    var transfer = new TransferRecord
                    {
                        Id = Ids.New("transfer"),
                        FromAccountId = outgoing ? accountId : row.CounterAccountId,
                        ToAccountId = outgoing ? row.CounterAccountId : accountId,
                        AmountCents = Math.Abs(row.AmountCents), Currency = target.Currency, TransferredAt = at,
                        Notes = row.Description, CreatedAt = iso, UpdatedAt = iso,
                    };
                    state = state with { Transfers = [transfer, .. state.Transfers] };
                    made.Add(transfer.Id);
                    break;
                case ImportKinds.Adjustment:
                    var adjustment = new AccountAdjustmentRecord
                    {
                        Id = Ids.New("adjustment"), AccountId = accountId, AmountCents = row.AmountCents,
                        Note = row.Description, AdjustedAt = at, CreatedAt = iso, UpdatedAt = iso,
                    };
                    state = state with { AccountAdjustments = [adjustment, .. state.AccountAdjustments] };
                    made.Add(adjustment.Id);
                    break;
                default:
                    skipped++;
                    break;
            }
        }

        static string? Min(string? a, string? b) => string.IsNullOrEmpty(a) ? b : string.IsNullOrEmpty(b) || string.CompareOrdinal(a, b) <= 0 ? a : b;
        static string? Max(string? a, string? b) => string.IsNullOrEmpty(a) ? b : string.IsNullOrEmpty(b) || string.CompareOrdinal(a, b) >= 0 ? a : b;
        var record = new ImportRecord
        {
            Id = id,
            AccountId = accountId,
            AccountCreated = existing?.AccountCreated ?? created,
            FileName = Text("fileName"),
            PresetId = Text("presetId"),
            PeriodStart = Min(existing?.PeriodStart, Text("periodStart")),
            PeriodEnd = Max(existing?.PeriodEnd, Text("periodEnd")),
            SkippedCount = (existing?.SkippedCount ?? 0) + skipped,
            Created = [.. existing?.Created ?? [], .. made],
            CreatedAt = existing?.CreatedAt ?? iso,
        };
        account.Imports = [record, .. account.Imports.Where(i => i.Id != id)];
        account.State = state;
        return ActionHandler.Entry("money", id, "money.import", "money import · " + record.FileName, iso);
    }

    /// <summary>Removes every record the import made, the account too when the import opened it.</summary>
    public static ActivityRecord Undo(Account account, string importId, string iso)
    {
        var record = account.Imports.First(i => i.Id == importId);
        var made = record.Created.ToHashSet();
        var state = account.State;
        account.State = state with
        {
            Expenses = state.Expenses.Where(e => !made.Contains(e.Id)).ToList(),
            Transfers = state.Transfers.Where(t => !made.Contains(t.Id)).ToList(),
            AccountAdjustments = state.AccountAdjustments.Where(a => !made.Contains(a.Id)).ToList(),
            Accounts = state.Accounts.Where(a => !made.Contains(a.Id)).ToList(),
        };
        account.Imports = account.Imports.Where(i => i.Id != importId).ToList();
        return ActionHandler.Entry("money", importId, "money.import.undo", "money import undo · " + record.FileName, iso);
    }

    public static MoneyImportSummary Summary(Account account, ImportRecord record) => new()
    {
        Id = record.Id,
        AccountId = record.AccountId,
        AccountName = account.State.Accounts.FirstOrDefault(a => a.Id == record.AccountId)?.Name ?? "",
        FileName = record.FileName,
        PresetId = record.PresetId,
        CreatedCount = record.Created.Count - (record.AccountCreated ? 1 : 0),
        SkippedCount = record.SkippedCount,
        PeriodStart = record.PeriodStart,
        PeriodEnd = record.PeriodEnd,
        CreatedAt = record.CreatedAt,
    };
}
