// Stand-in for the Life Anchor service: POST /api/v1/actions. The kinds the app can apply offline
// go through the library's own LocalApply, so server and offline copy agree; undo, note restore
// and statement imports are the server's alone.
using System.Text.Json.Nodes;
using Steady.Core.Logic;
using Steady.Core.Models;
using Steady.Core.Sync;

namespace Steady.Stubs.LifeAnchor;

/// <summary>A refusal, turned into the error body by the route.</summary>
public sealed class ActionError(int status, string code, string message) : Exception(message)
{
    public int Status { get; } = status;
    public string Code { get; } = code;
}

public static class ActionHandler
{
    /// <summary>The id each targeted kind names, and where that record must already be.</summary>
    private static readonly Dictionary<string, (string Key, Func<Account, IEnumerable<string>> Ids)> Targets = new()
    {
        ["task.delete"] = ("taskId", a => a.State.Tasks.Select(t => t.Id)),
        ["task.restore"] = ("taskId", a => a.State.DeletedTasks.Select(t => t.Id)),
        ["person.delete"] = ("personId", a => a.State.People.Select(p => p.Id)),
        ["category.delete"] = ("categoryId", a => a.State.Categories.Select(c => c.Id)),
        ["routine.toggle"] = ("routineId", a => a.State.Routines.Select(r => r.Id)),
        ["routine.complete"] = ("routineId", a => a.State.Routines.Select(r => r.Id)),
        ["routine.delete"] = ("routineId", a => a.State.Routines.Select(r => r.Id)),
        ["checklist.delete"] = ("checklistId", a => a.State.Checklists.Select(c => c.Id)),
        ["note.delete"] = ("noteId", a => a.State.Notes.Select(n => n.Id)),
        ["note.restore"] = ("noteId", a => a.DeletedNotes.Select(n => n.Id)),
        ["focus.delete"] = ("sessionId", a => a.State.Sessions.Select(s => s.Id)),
        ["expense.delete"] = ("expenseId", a => a.State.Expenses.Select(e => e.Id)),
        ["expense.restore"] = ("expenseId", a => a.State.DeletedExpenses.Select(e => e.Id)),
        ["account.delete"] = ("accountId", a => a.State.Accounts.Select(x => x.Id)),
        ["account.archive"] = ("accountId", a => a.State.Accounts.Select(x => x.Id)),
        ["account.unarchive"] = ("accountId", a => a.State.Accounts.Select(x => x.Id)),
        ["account-adjustment.delete"] = ("accountAdjustmentId", a => a.State.AccountAdjustments.Select(x => x.Id)),
        ["transfer.delete"] = ("transferId", a => a.State.Transfers.Select(t => t.Id)),
        ["activity.undo"] = ("eventId", a => a.State.Activity.Select(e => e.Id)),
        ["money.import.undo"] = ("importId", a => a.Imports.Select(i => i.Id)),
    };

    /// <summary>A string field, or "" when it is missing or not a string.</summary>
    public static string Str(JsonObject action, string key) =>
        action[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    /// <summary>Applies one action to the account, logging its entry first in the activity and
    /// keeping what it replaced so that entry can be undone.</summary>
    public static void Apply(Account account, JsonObject action, DateTimeOffset now)
    {
        var type = Actions.TypeOf(action);
        if (Targets.TryGetValue(type, out var target) && !target.Ids(account).Contains(Str(action, target.Key)))
            throw new ActionError(404, "not_found", "That wasn't found.");
        var iso = Iso.Format(now);
        var before = account.Snap();
        ActivityRecord entry;
        switch (type)
        {
            case "activity.undo":
                Undo(account, Str(action, "eventId"), iso);
                return;
            case "note.restore":
            {
                var note = account.DeletedNotes.First(n => n.Id == Str(action, "noteId"));
                account.DeletedNotes = account.DeletedNotes.Where(n => n.Id != note.Id).ToList();
                account.State = account.State with { Notes = [note with { DeletedAt = null, UpdatedAt = iso }, .. account.State.Notes] };
                entry = Entry("note", note.Id, type, "note restore · " + note.Title, iso);
                break;
            }
            case "money.import":
                entry = StatementImport.Import(account, action["moneyImport"] as JsonObject
                    ?? throw new ActionError(400, "invalid_action", "The import is missing."), iso);
                break;
            case "money.import.undo":
                entry = StatementImport.Undo(account, Str(action, "importId"), iso);
                break;
            default:
            {
                var next = LocalApply.Apply(account.State, action, now);
                if (next is null)
                    // Describe falls back to the raw type only for a kind it doesn't know.
                    throw LocalApply.Describe(action) == type
                        ? new ActionError(400, "unknown_action", $"Unknown action type \"{type}\".")
                        : new ActionError(400, "invalid_action", "The action is missing its record.");
                if (type == "note.delete")
                    account.DeletedNotes = [.. account.State.Notes.Where(n => n.Id == Str(action, "noteId"))
                        .Select(n => n with { DeletedAt = iso, UpdatedAt = iso }), .. account.DeletedNotes];
                // LocalApply keeps only the newest 80 entries; the server keeps the whole log.
                account.State = next with { Activity = account.State.Activity };
                entry = next.Activity[0] with { Id = Ids.New("activity") };
                break;
            }
        }
        account.Before[entry.Id] = before;
        account.State = account.State with { Activity = [entry, .. account.State.Activity] };
    }

    public static ActivityRecord Entry(string entityType, string entityId, string action, string summary, string iso) => new()
    {
        Id = Ids.New("activity"),
        EntityType = entityType,
        EntityId = entityId,
        Action = action,
        Summary = summary,
        CreatedAt = iso,
    };

    /// <summary>Only the newest entry not yet undone can be undone (undo entries themselves are
    /// passed over), so entries come off in the order they went on.</summary>
    private static void Undo(Account account, string eventId, string iso)
    {
        var newest = account.State.Activity.FirstOrDefault(e => e.UndoneAt is null && e.Action != "action.undo");
        if (newest?.Id != eventId || !account.Before.TryGetValue(eventId, out var before))
            throw new ActionError(409, "not_latest", "Only the latest change can be undone.");
        var log = account.State.Activity.Select(e => e.Id == eventId ? e with { UndoneAt = iso } : e).ToList();
        account.State = before.State with
        {
            Activity = [Entry("activity", eventId, "action.undo", "undo · " + newest.Summary, iso), .. log],
        };
        account.DeletedNotes = before.DeletedNotes;
        account.Imports = before.Imports;
        account.Before.Remove(eventId);
    }
}
