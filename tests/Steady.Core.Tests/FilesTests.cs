/*
 * Drives the API client against a StandIn server that each test starts and disposes itself,
 * covering uploads and paged history. A bank statement CSV goes through preview, an optional
 * column mapping, per-row decisions, a chunked import under one id, and undo. Attachments are
 * added, read and removed. Records older than the synced window are fetched by cursor through
 * OlderRecords and merged with synced state. Workspaces change state through PerformAsync actions,
 * and expected statuses such as 415, 404 and 400 surface as ApiException.
 */
using System.Text;
using Steady.Core.Api;
using Steady.Core.Logic;
using Steady.Core.Models;
using Steady.Core.Sync;

namespace Steady.Core.Tests;

public class FilesTests
{
    /// <summary>
    /// A German-style CSV: semicolons, day.month.year dates, comma decimals and dot thousands, so
    /// 1.500,00 is 150000 cents. The last row reads as neither a date nor an amount and is expected
    /// to be counted as unreadable.
    /// </summary>
    private const string Statement =
        "Date;Description;Amount;Balance\n" +
        "01.03.2026;Coffee beans;-12,50;987,50\n" +
        "02.03.2026;To savings;-100,00;887,50\n" +
        "05.03.2026;Salary;1.500,00;2.387,50\n" +
        "06.03.2026;Fee refund;2,00;2.389,50\n" +
        "not a date;junk;x;y\n";

    /// <summary>
    /// Names the columns by position after header row 0, reads negative amounts as spending and
    /// reads dates day first.
    /// </summary>
    private static readonly ImportMapping Mapping = new()
    {
        HeaderRow = 0, Columns = ["date", "description", "amount", "balance"], SpendingSign = "negative", DateOrder = "dmy",
    };

    /// <summary>
    /// Wraps text as UTF-8 bytes with a file name and a content type, which is CSV unless given.
    /// </summary>
    private static UploadFile File(string text, string name, string type = "text/csv") => new(Encoding.UTF8.GetBytes(text), name, type);

    [Fact]
    public async Task Transcription_ReturnsTheTextOfATextUpload()
    {
        await using var server = await StandIn.StartAsync();
        var (api, _) = await server.SignInAsync();
        using var _api = api;
        // Transcribing a text/plain upload returns its text, which the voice splitter then cuts in
        // two. An audio upload is refused here with 415.
        Assert.True(await api.TranscriptionAvailableAsync());
        var text = await api.TranscribeAsync(File("buy milk new task call mum", "memo.txt", "text/plain"));
        Assert.Equal(["buy milk", "call mum"], Money.SplitVoiceCapture(text));
        var audio = await Assert.ThrowsAsync<ApiException>(() => api.TranscribeAsync(File("....", "memo.ogg", "audio/ogg")));
        Assert.Equal(415, audio.Status);
    }

    [Fact]
    public async Task Statement_PreviewImportListAndUndo()
    {
        await using var server = await StandIn.StartAsync();
        var (api, workspace, _) = await server.WorkspaceAsync();
        // The savings account and the two categories must exist before the import, because the
        // transfer and the category choice point at them.
        await workspace.PerformAsync(Actions.AccountSave(new AccountRecord { Id = "savings", Name = "Savings", Currency = "EUR" }));
        await workspace.PerformAsync(Actions.FinanceCategorySave(new FinanceCategoryRecord { Id = "cat-food", Name = "Food" }));
        await workspace.PerformAsync(Actions.FinanceCategorySave(new FinanceCategoryRecord { Id = "cat-other", Name = "Other" }));

        // A PDF is refused with 415. A CSV without a mapping comes back as a raw grid with
        // NeedsMapping set, so the caller can pick the columns.
        Assert.Equal(415, (await Assert.ThrowsAsync<ApiException>(() => api.PreviewStatementAsync(File("%PDF", "march.pdf")))).Status);
        var raw = await api.PreviewStatementAsync(File(Statement, "march.csv"));
        Assert.True(raw.NeedsMapping);
        Assert.Equal(["Date", "Description", "Amount", "Balance"], raw.Grid[0]);

        var preview = await api.PreviewStatementAsync(File(Statement, "march.csv"), mapping: Mapping);
        Assert.False(preview.NeedsMapping);
        // Amounts come back in signed cents. Negative rows are spending and positive rows are
        // adjustments.
        Assert.Equal([-1250L, -10000L, 150000L, 200L], preview.Rows.Select(r => r.AmountCents));
        Assert.Equal(["spending", "spending", "adjustment", "adjustment"], preview.Rows.Select(r => r.Kind));
        Assert.Equal("2026-03-05", preview.Rows[2].Date);
        Assert.Equal(1, preview.Summary.Unreadable);
        Assert.Equal(("2026-03-01", "2026-03-06"), (preview.Summary.PeriodStart, preview.Summary.PeriodEnd));
        // The opening balance is the first row's balance less its amount: 987,50 + 12,50 =
        // 1000,00, or 100000 cents. The closing balance is the last readable one. Three rows are
        // checked, each after the first against the one before, for example 987,50 - 100,00 =
        // 887,50.
        Assert.Equal((100000L, 238950L), (preview.Summary.OpeningBalanceCents, preview.Summary.ClosingBalanceCents));
        Assert.Equal((3, 0), (preview.Summary.BalanceCheck.Checked, preview.Summary.BalanceCheck.Mismatches));

        // The wizard's decisions: a category for spending, a counter account for the transfer.
        var categories = workspace.State.FinanceCategories;
        var rows = preview.Rows.ToList();
        // WithKind picks a category from the list, and for this row it lands on cat-other rather
        // than cat-food.
        rows[0] = MoneyFiles.WithKind(rows[0], "spending", categories);
        Assert.Equal("cat-other", rows[0].FinanceCategoryId);
        rows[1] = MoneyFiles.WithKind(rows[1], "transfer", categories);
        // A transfer needs a counter account chosen from the known ones before it can be imported.
        Assert.True(MoneyFiles.NeedsCounterAccount(rows[1], ["savings"]));
        rows[1] = rows[1] with { CounterAccountId = "savings" };
        // A skipped row stays out of the import but is counted in the skipped total later.
        rows[3] = MoneyFiles.WithKind(rows[3], "skip", categories);

        // Two chunks under one import id; no account given, so the file opens one.
        var importId = Ids.New("import");
        // Chunk(2) gives two bodies of two rows each. The shared importId ties them together, so
        // the recent list and undo see a single import.
        foreach (var chunk in rows.Chunk(2))
        {
            // A null account id makes the import open an account named after the file, march.
            var body = FilesApi.ImportChunk(importId, null, preview, chunk, preview.StatementKind.Kind,
                preview.Summary.OpeningBalanceCents, Mapping, preview.Signature);
            Assert.True((await workspace.PerformAsync(Actions.MoneyImport(body))).Ok);
        }
        var state = workspace.State;
        var account = state.Accounts.Single(a => a.Name == "march");
        var expense = Assert.Single(state.Expenses);
        // The expense is stored with a positive amount; the negative sign only marked the row as
        // spending.
        Assert.Equal((1250L, "cat-other", "Coffee beans"), (expense.AmountCents, expense.FinanceCategoryId, expense.Merchant));
        var transfer = Assert.Single(state.Transfers);
        Assert.Equal((account.Id, "savings", 10000L), (transfer.FromAccountId, transfer.ToAccountId, transfer.AmountCents));
        Assert.Equal(150000L, Assert.Single(state.AccountAdjustments).AmountCents);
        // The ledger meets the statement's closing balance, less the row left out.
        var totals = Money.AccountTotals(account, state.Expenses, state.Transfers, state.AccountAdjustments);
        // Worked: 100000 - 1250 - 10000 + 150000 = 238750, which is the closing 238950 less the
        // skipped 200.
        Assert.Equal(preview.Summary.ClosingBalanceCents - rows[3].AmountCents, totals.Balance);

        var recent = Assert.Single(await api.RecentImportsAsync());
        // Three rows were created (expense, transfer, adjustment) and one was skipped.
        Assert.Equal((importId, "march", 3, 1, "2026-03-01"), (recent.Id, recent.AccountName, recent.CreatedCount, recent.SkippedCount, recent.PeriodStart));

        // The same file against that account: what it holds shows as duplicates.
        var again = await api.PreviewStatementAsync(File(Statement, "march.csv"), account.Id, Mapping);
        // Rows already held by the account are flagged as duplicates. The skipped refund is not,
        // since it was never stored. The statement kind is now reported as coming from the
        // account.
        Assert.Equal([true, true, true, false], again.Rows.Select(r => r.Duplicate));
        Assert.Equal("account", again.StatementKind.Source);

        // Undo removes the import's records and the account it opened, and drops the import from
        // the recent list.
        Assert.True((await workspace.PerformAsync(Actions.MoneyImportUndo(importId))).Ok);
        Assert.DoesNotContain(workspace.State.Accounts, a => a.Id == account.Id);
        Assert.Empty(workspace.State.Expenses);
        Assert.Empty(workspace.State.Transfers);
        Assert.Empty(await api.RecentImportsAsync());
    }

    [Fact]
    public async Task Attachments_AttachListReadRemove()
    {
        await using var server = await StandIn.StartAsync();
        var (api, _) = await server.SignInAsync();
        using var _api = api;
        // Seven bytes, with the content type looked up from FilesApi.AttachmentTypes by extension.
        var bytes = new byte[] { 0x89, 0x50, 0x4E, 0x47, 0, 1, 2 };
        var record = await api.AttachAsync("transaction", "expense-1", new UploadFile(bytes, "receipt.png", FilesApi.AttachmentTypes[".png"]));
        Assert.Equal(("receipt.png", "image/png", 7L), (record.FileName, record.ContentType, record.ByteSize));
        Assert.Equal(record.Id, Assert.Single(await api.AttachmentsAsync()).Id);
        Assert.Equal(bytes, await api.AttachmentBytesAsync(record.Id));

        // After removal, reading the bytes gives 404. Attaching to an empty target id gives 400.
        await api.RemoveAttachmentAsync(record.Id);
        Assert.Empty(await api.AttachmentsAsync());
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiException>(() => api.AttachmentBytesAsync(record.Id))).Status);
        Assert.Equal(400, (await Assert.ThrowsAsync<ApiException>(() => api.AttachAsync("transaction", "", new UploadFile(bytes, "r.png", "image/png")))).Status);
    }

    [Fact]
    public async Task OlderExpenses_PagedBelowTheWindow()
    {
        // StateWindow=3 keeps only the newest three expenses in synced state, which leaves five to
        // be paged in.
        await using var server = await StandIn.StartAsync("--LifeAnchor:StateWindow=3");
        var switchboard = new Switchboard();
        var (api, workspace, _) = await server.WorkspaceAsync(switchboard);
        for (var day = 1; day <= 8; day++)
            await workspace.PerformAsync(Actions.ExpenseSave(new ExpenseRecord
            {
                Id = $"expense-{day}", AccountId = "cash", AmountCents = 100 * day, Currency = "EUR", SpentAt = $"2026-02-{day:00}T12:00:00.000Z",
            }));
        var synced = workspace.State.Expenses;
        Assert.Equal(["expense-8", "expense-7", "expense-6"], synced.Select(e => e.Id));

        // OlderRecords takes a collection name, the sort time, the id that breaks ties, and a
        // third key, UpdatedAt here.
        var older = new OlderRecords<ExpenseRecord>("expenses", e => e.SpentAt, e => e.Id, e => e.UpdatedAt);
        // While offline a load fails, returns false and leaves a message in Error.
        switchboard.Offline = true;
        Assert.False(await older.LoadMoreAsync(synced, (cursor, limit) => api.OlderExpensesAsync(cursor, limit)));
        Assert.Equal("More could not be loaded. Try again.", older.Error);

        switchboard.Offline = false;
        // Loads until OlderRecords reports nothing more and that its pages belong to this synced
        // set; every round must succeed.
        while (older.MayHaveMore(synced) || !older.LoadedFor(synced))
            Assert.True(await older.LoadMoreAsync(synced, (cursor, limit) => api.OlderExpensesAsync(cursor, limit)));
        Assert.Equal("", older.Error);
        // The merge yields all eight, newest first, with none repeated, and Remaining against a
        // total of 8 is zero.
        Assert.Equal(Enumerable.Range(1, 8).Reverse().Select(d => $"expense-{d}"), older.Merged(synced).Select(e => e.Id));
        Assert.Equal(0, older.Remaining(synced, 8));

        // The cursor is strict: below the oldest there is nothing.
        var below = await api.OlderExpensesAsync(("2026-02-01T12:00:00.000Z", "expense-1"), 50);
        Assert.Empty(below.Records);
        Assert.False(below.HasMore);
        // Limit 2 below expense-6 gives 5 and 4, with HasMore set because three older ones remain.
        var page = await api.OlderExpensesAsync(("2026-02-06T12:00:00.000Z", "expense-6"), 2);
        Assert.Equal(["expense-5", "expense-4"], page.Records.Select(e => e.Id));
        Assert.True(page.HasMore);
    }

    [Fact]
    public async Task OlderActivity_PagedPastTheStateWithATieAtItsEdge()
    {
        await using var server = await StandIn.StartAsync();
        var (api, workspace, _) = await server.WorkspaceAsync();
        // Newest first as inserted; the 80th and 81st share a time, and the 81st sorts above the
        // 80th by id.
        var newest = new DateTimeOffset(2026, 2, 1, 12, 0, 0, TimeSpan.Zero);
        // Entry n is n minutes before the newest, except n = 80, which is 79 minutes back, the
        // same time as n = 79.
        var log = Enumerable.Range(0, 100).Select(n => new ActivityRecord
        {
            Id = $"activity-{n:000}", Action = "task.save", CreatedAt = Iso.Format(newest.AddMinutes(n == 80 ? -79 : -n)),
        }).ToList();
        var account = server.Store.Find(StandIn.Plain)!;
        // The log is written straight into the server's store under its lock; the sync that
        // follows pulls the window.
        lock (server.Store) account.State = account.State with { Activity = log };
        await workspace.SyncAsync();
        var synced = workspace.State.Activity;
        // The sync holds 80 entries, so the tie sits at the window's edge. Paging must use the id
        // to neither skip nor repeat either entry.
        Assert.Equal(80, synced.Count);

        var older = new OlderRecords<ActivityRecord>(HistoryKinds.Activity, e => e.CreatedAt, e => e.Id, e => e.UndoneAt ?? "");
        while (older.MayHaveMore(synced) || !older.LoadedFor(synced))
            Assert.True(await older.LoadMoreAsync(synced, (cursor, limit) => api.OlderAsync<ActivityRecord>(HistoryKinds.Activity, cursor, limit)));
        // The sorted id lists compare equal only if each of the 100 entries appears exactly once.
        Assert.Equal(log.Select(e => e.Id).Order(), older.Merged(synced).Select(e => e.Id).Order());
    }

    [Fact]
    public async Task DeletedNotes_KeptAsideAndRestored()
    {
        await using var server = await StandIn.StartAsync();
        var (api, workspace, _) = await server.WorkspaceAsync();
        // Deleting moves the note out of state and into the DeletedNotes history, with DeletedAt
        // set.
        await workspace.PerformAsync(Actions.NoteSave(new NoteRecord { Id = "note-1", Title = "Attic plan" }));
        await workspace.PerformAsync(Actions.NoteDelete("note-1"));
        Assert.Empty(workspace.State.Notes);

        var deleted = await api.OlderAsync<NoteRecord>(HistoryKinds.DeletedNotes, null, 20);
        Assert.NotNull(Assert.Single(deleted.Records).DeletedAt);
        // Limit 1 returns the newest activity, the delete, with HasMore set because the save came
        // before it.
        var activity = await api.OlderAsync<ActivityRecord>(HistoryKinds.Activity, null, 1);
        Assert.Equal("note.delete", Assert.Single(activity.Records).Action);
        Assert.True(activity.HasMore);

        // Restore brings the note back and empties the deleted list. A second restore fails, and
        // so does an unknown action type.
        Assert.True((await workspace.PerformAsync(Actions.NoteRestore("note-1"))).Ok);
        Assert.Equal("Attic plan", Assert.Single(workspace.State.Notes).Title);
        Assert.Empty((await api.OlderAsync<NoteRecord>(HistoryKinds.DeletedNotes, null, 20)).Records);
        Assert.False((await workspace.PerformAsync(Actions.NoteRestore("note-1"))).Ok);
        Assert.False((await workspace.PerformAsync(new System.Text.Json.Nodes.JsonObject { ["type"] = "note.nope" })).Ok);
    }
}
