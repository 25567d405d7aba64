/*
 * Tests how queued action objects are applied to a SteadyState snapshot on the device, with a
 * fixed clock so every stamp can be checked exactly. Each test builds an action with Actions,
 * passes it to LocalApply.Apply, and checks the state that comes back. A null result means the
 * action was not applied here: the id did not match, the payload was missing, or the action type
 * is not handled locally. Applied actions add an activity entry at the front, so the tests read
 * Activity[0] as the newest change. The last test covers Describe, which labels a queued action
 * for display.
 */
using System.Text.Json.Nodes;
using Steady.Core.Logic;
using Steady.Core.Models;
using Steady.Core.Sync;

namespace Steady.Core.Tests;

public class LocalApplyTests
{
    /// <summary>
    /// A fixed instant, so UpdatedAt, DeletedAt, CreatedAt and routine completion days can be
    /// compared with exact values. Its date, 2026-03-25, is also the completion day expected for
    /// routines.
    /// </summary>
    private static readonly DateTimeOffset Now = new(2026, 3, 25, 10, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// The ISO text of Now, as the records store it after an apply.
    /// </summary>
    private static readonly string Stamp = Iso.Format(Now);

    /// <summary>
    /// Fails the test, naming the action type, when Apply returns null. Tests that expect nothing
    /// to be applied call LocalApply.Apply directly and assert null.
    /// </summary>
    private static SteadyState Apply(SteadyState state, JsonObject action) =>
        LocalApply.Apply(state, action, Now) ?? throw new Xunit.Sdk.XunitException("not applied: " + Actions.TypeOf(action));

    [Fact]
    public void Tasks_SaveBatchDeleteRestore()
    {
        // Expense e1 has no task and e2 already points at task t, so the link move in the first
        // save can be seen on both.
        var state = SteadyState.Empty with
        {
            Tasks = [new TaskRecord { Id = "old" }],
            Expenses = [new ExpenseRecord { Id = "e1" }, new ExpenseRecord { Id = "e2", TaskId = "t" }],
        };
        var task = new TaskRecord { Id = "t", Title = "Pay rent", Status = "next", SnoozedUntil = "2026-04-01" };
        // With manageExpenseLink the save links t to e1 and clears e2's old link to "". That is
        // why the expense task ids read ["t", ""].
        state = Apply(state, Actions.TaskSave(task, "e1", manageExpenseLink: true));
        // The new task goes to the front and the existing task keeps its place behind it.
        Assert.Equal(["t", "old"], state.Tasks.Select(t => t.Id));
        // The snooze given on the saved task comes back as null, and UpdatedAt is stamped with
        // Now.
        Assert.Equal((null, Stamp), (state.Tasks[0].SnoozedUntil, state.Tasks[0].UpdatedAt));
        Assert.Equal(["t", ""], state.Expenses.Select(e => e.TaskId));
        var entry = state.Activity[0];
        // The summary is the action name in words, then " · " and the task title.
        Assert.Equal(("task", "t", "task.save", "task save · Pay rent", Stamp), (entry.EntityType, entry.EntityId, entry.Action, entry.Summary, entry.CreatedAt));
        Assert.Contains("\"title\":\"Pay rent\"", entry.AfterJson);

        // Without the link flag the expenses stay as they are.
        Assert.Same(state.Expenses, Apply(state, Actions.TaskSave(task)).Expenses);
        // Each batch item is saved to the front in turn. Starting from [t, old], "old" moves first
        // to give [old, t], then "new" is added to give [new, old, t].
        state = Apply(state, Actions.TaskBatch([new TaskRecord { Id = "old", Title = "edited" }, new TaskRecord { Id = "new" }]));
        Assert.Equal(["new", "old", "t"], state.Tasks.Select(t => t.Id));

        // The delete moves t into DeletedTasks with DeletedAt set to Now. A second delete finds no
        // live task and returns null.
        state = Apply(state, Actions.TaskDelete("t"));
        Assert.Equal(("t", Stamp), (state.DeletedTasks.Single().Id, state.DeletedTasks.Single().DeletedAt));
        Assert.Null(LocalApply.Apply(state, Actions.TaskDelete("t"), Now));
        // The restore puts t back at the front with DeletedAt cleared. A second restore finds
        // nothing deleted and returns null.
        state = Apply(state, Actions.TaskRestore("t"));
        Assert.Empty(state.DeletedTasks);
        Assert.Null(state.Tasks[0].DeletedAt);
        Assert.Null(LocalApply.Apply(state, Actions.TaskRestore("t"), Now));
        // Four entries: the linked save, the batch, the delete and the restore. This shows that a
        // batch logs a single entry, that null results log nothing, and that the link-less save
        // went into a state that was thrown away.
        Assert.Equal(4, state.Activity.Count);
    }

    [Fact]
    public void PeopleCategoriesSettings()
    {
        var state = Apply(SteadyState.Empty, Actions.PersonSave(new PersonRecord { Id = "p", Name = "Mia" }));
        // The batch puts q ahead of p.
        state = Apply(state, Actions.PersonBatch([new PersonRecord { Id = "q" }]));
        Assert.Equal(["q", "p"], state.People.Select(p => p.Id));
        // An unknown id still logs an entry.
        state = Apply(state, Actions.PersonDelete("nobody"));
        // The delete of an unknown id is still applied and logged, and both people remain.
        Assert.Equal(("person.delete", 2), (state.Activity[0].Action, state.People.Count));

        state = Apply(state, Actions.CategorySave(new CategoryRecord { Id = "c", Name = "Garden", Area = "home" }));
        Assert.Equal("category save · Garden", state.Activity[0].Summary);
        // The result is only checked, so the state that carries on still holds category c.
        Assert.Empty(Apply(state, Actions.CategoryDelete("c")).Categories);

        // A shallow merge: named keys replace, the rest stay.
        state = Apply(state, Actions.SettingsSave(new JsonObject { ["currency"] = "TRY", ["dailyTaskLimit"] = 3, ["focusUntil"] = null }));
        // Keys named in the patch change. AccentTheme and TipsEnabled keep the values they had in
        // SteadyState.Empty.
        Assert.Equal(("TRY", 3, "forest", true), (state.Settings.Currency, state.Settings.DailyTaskLimit, state.Settings.AccentTheme, state.Settings.TipsEnabled));
        // A settings.save with no settings object is not applied.
        Assert.Null(LocalApply.Apply(state, new JsonObject { ["type"] = "settings.save" }, Now));
    }

    [Fact]
    public void RoutinesChecklistsNotesFocus()
    {
        // Enabled is an int flag, where 1 means on and 0 means off.
        var state = Apply(SteadyState.Empty, Actions.RoutineSave(new RoutineRecord { Id = "r", Name = "Stretch", Enabled = 1 }));
        state = Apply(state, Actions.RoutineToggle("r", false));
        Assert.Equal(0, state.Routines[0].Enabled);
        // Without a flag the routine flips.
        var flipped = Apply(state, new JsonObject { ["type"] = "routine.toggle", ["routineId"] = "r" });
        // Starting from 0, the toggle without a flag gives 1.
        Assert.Equal(1, flipped.Routines[0].Enabled);
        // Two completions on the same day leave a single history entry, dated with Now's day.
        state = Apply(Apply(state, Actions.RoutineComplete("r")), Actions.RoutineComplete("r"));
        Assert.Equal(["2026-03-25"], state.Routines[0].CompletionHistory);
        Assert.Empty(Apply(state, Actions.RoutineDelete("r")).Routines);

        state = Apply(state, Actions.ChecklistSave(new ChecklistRecord { Id = "c", Title = "Packing", Items = [new ChecklistItem { Text = "Passport" }] }));
        Assert.Equal("Passport", state.Checklists[0].Items[0].Text);
        Assert.Empty(Apply(state, Actions.ChecklistDelete("c")).Checklists);

        state = Apply(state, Actions.NoteSave(new NoteRecord { Id = "n", Title = "Plan", PinnedAt = "2026-03-01", CreatedAt = "2026-01-01" }));
        // A save without pinnedAt keeps the pin and the first creation time.
        var resaved = Actions.NoteSave(new NoteRecord { Id = "n", Title = "Plan 2" });
        // This removes the pinnedAt key itself, so the payload has no such property at all, rather
        // than a null value.
        resaved["note"]!.AsObject().Remove("pinnedAt");
        state = Apply(state, resaved);
        // The title changes, while the pin and the first CreatedAt survive.
        Assert.Equal(("Plan 2", "2026-03-01", "2026-01-01"), (state.Notes[0].Title, state.Notes[0].PinnedAt, state.Notes[0].CreatedAt));
        // A normal save carries pinnedAt as null, and that clears the pin.
        Assert.Null(Apply(state, Actions.NoteSave(new NoteRecord { Id = "n", Title = "Plan 3" })).Notes[0].PinnedAt);
        Assert.Empty(Apply(state, Actions.NoteDelete("n")).Notes);

        state = Apply(state, Actions.FocusSave(new FocusSessionRecord { Id = "f", TaskTitle = "Deep work", DurationSeconds = 1500 }));
        // A session saved without an end time reads back with EndedAt as an empty string.
        Assert.Equal("", state.Sessions[0].EndedAt);
        Assert.Empty(Apply(state, Actions.FocusDelete("f")).Sessions);
    }

    [Fact]
    public void MoneyRecords()
    {
        var state = Apply(SteadyState.Empty, Actions.AccountSave(new AccountRecord { Id = "a", Name = "Main" }));
        state = Apply(state, Actions.ExpenseSave(new ExpenseRecord { Id = "e", AccountId = "a", Merchant = "Bakery", AmountCents = 4_20 }));
        Assert.Equal("expense save · Bakery", state.Activity[0].Summary);
        // Expense delete and restore follow the same pattern as tasks: the delete is stamped with
        // Now, and a repeat of either call returns null.
        state = Apply(state, Actions.ExpenseDelete("e"));
        Assert.Equal(Stamp, state.DeletedExpenses.Single().DeletedAt);
        Assert.Null(LocalApply.Apply(state, Actions.ExpenseDelete("e"), Now));
        state = Apply(state, Actions.ExpenseRestore("e"));
        Assert.Equal(("e", 0), (state.Expenses.Single().Id, state.DeletedExpenses.Count));
        Assert.Null(LocalApply.Apply(state, Actions.ExpenseRestore("e"), Now));

        // Archiving stamps ArchivedAt with Now, and unarchiving clears it again.
        state = Apply(state, Actions.AccountArchive("a"));
        Assert.Equal(Stamp, state.Accounts[0].ArchivedAt);
        Assert.Null(Apply(state, Actions.AccountUnarchive("a")).Accounts[0].ArchivedAt);
        state = Apply(state, Actions.AdjustmentSave(new AccountAdjustmentRecord { Id = "j", AccountId = "a", AmountCents = -5_00 }));
        // Adjustments are logged under the entity type "account-adjustment".
        Assert.Equal(("account-adjustment", "j"), (state.Activity[0].EntityType, state.Activity[0].EntityId));
        Assert.Empty(Apply(state, Actions.AdjustmentDelete("j")).AccountAdjustments);
        state = Apply(state, Actions.FinanceCategorySave(new FinanceCategoryRecord { Id = "fc", Name = "Food" }));
        // The transfer is saved even though it points to account "b", which does not exist in this
        // state.
        state = Apply(state, Actions.TransferSave(new TransferRecord { Id = "t", FromAccountId = "a", ToAccountId = "b", AmountCents = 1_00 }));
        Assert.Single(state.FinanceCategories);
        Assert.Empty(Apply(state, Actions.TransferDelete("t")).Transfers);
        Assert.Empty(Apply(state, Actions.AccountDelete("a")).Accounts);
    }

    [Fact]
    public void NotAppliedLocally_AndTheLogKeepsEighty()
    {
        // None of these are applied locally: undo, import, note restore, and a task.save that has
        // no task payload.
        Assert.Null(LocalApply.Apply(SteadyState.Empty, Actions.ActivityUndo("x"), Now));
        Assert.Null(LocalApply.Apply(SteadyState.Empty, Actions.MoneyImport(new JsonObject()), Now));
        Assert.Null(LocalApply.Apply(SteadyState.Empty, Actions.NoteRestore("n"), Now));
        Assert.Null(LocalApply.Apply(SteadyState.Empty, new JsonObject { ["type"] = "task.save" }, Now));

        // The log already holds 80 entries, a0 to a79.
        var state = SteadyState.Empty with { Activity = [.. Enumerable.Range(0, 80).Select(i => new ActivityRecord { Id = $"a{i}" })] };
        state = Apply(state, Actions.CategoryDelete("c"));
        // After one more change the log still holds 80 entries. The new entry is added at the
        // front and a79 falls off, so a78 is now the last entry.
        Assert.Equal(80, state.Activity.Count);
        Assert.Equal("a78", state.Activity[^1].Id);
    }

    [Fact]
    public void Describe_LabelsEveryQueuedChange()
    {
        // Describe falls back to placeholder names when a title or merchant is empty, counts the
        // items in a batch, and returns an unknown type as it stands.
        Assert.Equal("Save task: Pay rent", LocalApply.Describe(Actions.TaskSave(new TaskRecord { Title = "Pay rent" })));
        Assert.Equal("Save task: Untitled task", LocalApply.Describe(Actions.TaskSave(new TaskRecord())));
        Assert.Equal("Save 2 captured tasks", LocalApply.Describe(Actions.TaskBatch([new TaskRecord(), new TaskRecord()])));
        Assert.Equal("Save payment: Unnamed payment", LocalApply.Describe(Actions.ExpenseSave(new ExpenseRecord())));
        Assert.Equal("Undo a statement import", LocalApply.Describe(Actions.MoneyImportUndo("i")));
        Assert.Equal("Save focus session: Focus session", LocalApply.Describe(Actions.FocusSave(new FocusSessionRecord())));
        Assert.Equal("made.up", LocalApply.Describe(new JsonObject { ["type"] = "made.up" }));
    }
}
