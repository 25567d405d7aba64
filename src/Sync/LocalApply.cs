/*
 * Turns one queued JSON action into a new immutable SteadyState, so local state shows the change
 * before it is synced, and gives each queued action a short label for the pending list. Apply
 * reads the action's kind through Actions.TypeOf and branches on it. It pulls the payload out with
 * Read and Str, merges records with Upsert, and stamps every record it touches with a single ISO
 * timestamp taken from now. Each applied action also puts an activity entry at the front of the
 * history. Apply returns null, and leaves the caller's state as it was, when the kind is not
 * handled or a lookup or payload it needs is missing. Describe works only from the action's JSON
 * and never reads state.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Steady.Core.Json;
using Steady.Core.Logic;
using Steady.Core.Models;

namespace Steady.Core.Sync;

/// <summary>
/// Applies a queued mutation locally so the dashboard reflects a save made
/// offline.
/// </summary>
public static class LocalApply
{
    /// <summary>
    /// Deserializes the payload under key using the shared SteadyJson options, and returns null
    /// when the key is absent or holds JSON null. Every save case treats that null as "nothing to
    /// apply".
    /// </summary>
    private static T? Read<T>(JsonObject action, string key) where T : class
    {
        var node = action[key];
        return node is null ? null : node.Deserialize<T>(SteadyJson.Options);
    }

    private static string Str(JsonObject action, string key)
    {
        // A key that is missing, or holds a non-string value such as the number 5, gives "" rather
        // than null. Id lookups that use this value then match only records whose Id is itself "".
        return action[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";
    }

    /// <summary>
    /// Builds a new list with record first, followed by every existing item whose id differs, in
    /// their original order. For example, [A, B, C] with a new B' gives [B', A, C]. All earlier
    /// items sharing the id are dropped, and the input sequence is only read.
    /// </summary>
    private static List<T> Upsert<T>(IEnumerable<T> records, T record, Func<T, string> id)
    {
        var list = new List<T> { record };
        list.AddRange(records.Where(item => id(item) != id(record)));
        return list;
    }

    /// <summary>
    /// Returns the state with the action applied optimistically, or null when
    /// the action cannot be applied locally (an unknown kind, or nothing to
    /// do).
    /// </summary>
    public static SteadyState? Apply(SteadyState current, JsonObject action, DateTimeOffset now)
    {
        // One timestamp serves every record touched here and the activity entry, so they all carry
        // the same value. routine.complete takes its first ten characters as the day key.
        var iso = Iso.Format(now);
        var type = Actions.TypeOf(action);
        SteadyState state;
        // The batch and settings cases leave entityId and title empty, so their activity entries
        // have no entity id and a summary without a title.
        string entityId = "";
        string title = "";

        switch (type)
        {
            case "task.save":
            {
                var task = Read<TaskRecord>(action, "task");
                if (task is null) return null;
                task = task with { UpdatedAt = iso };
                // A task that is saved with any status other than Inbox loses its snooze time.
                if (task.Status != TaskStatuses.Inbox) task = task with { SnoozedUntil = null };
                var expenses = current.Expenses;
                // The expense link is rebuilt only when the action sets manageExpenseLink to true.
                // The expense whose Id equals linkedExpenseId is pointed at this task, and any
                // other expense still pointing at the task is unlinked. For example, with E1
                // linked to T and linkedExpenseId E2, E1 gets TaskId "" and E2 gets TaskId T.
                if (action["manageExpenseLink"]?.GetValue<bool>() == true)
                {
                    var linked = Str(action, "linkedExpenseId");
                    expenses = expenses
                        .Select(e => e.Id == linked
                            ? e with { TaskId = task.Id, UpdatedAt = iso }
                            : e.TaskId == task.Id ? e with { TaskId = "", UpdatedAt = iso } : e)
                        .ToList();
                }
                // Removing the task from DeletedTasks means that saving a task which is in the bin
                // brings it back as a live task.
                state = current with
                {
                    Tasks = Upsert(current.Tasks.Where(t => t.Id != task.Id), task, t => t.Id),
                    DeletedTasks = current.DeletedTasks.Where(t => t.Id != task.Id).ToList(),
                    Expenses = expenses,
                };
                entityId = task.Id;
                title = task.Title;
                break;
            }
            case "task.batch":
            {
                // A missing "tasks" array still yields a new state and an activity entry. Each
                // task is upserted in turn, so the last entry ends up first: [X, Y] applied to [A]
                // gives [Y, X, A].
                var tasks = Read<List<TaskRecord>>(action, "tasks") ?? new List<TaskRecord>();
                var list = current.Tasks;
                foreach (var task in tasks)
                {
                    list = Upsert(list, task with { UpdatedAt = iso }, t => t.Id);
                }
                state = current with { Tasks = list };
                break;
            }
            case "task.delete":
            {
                // Deletion needs the task to be live, because its record is copied into the bin.
                // An unknown id returns null, and no activity entry is written.
                var task = current.Tasks.FirstOrDefault(t => t.Id == Str(action, "taskId"));
                if (task is null) return null;
                state = current with
                {
                    Tasks = current.Tasks.Where(t => t.Id != task.Id).ToList(),
                    DeletedTasks = Upsert(current.DeletedTasks, task with { DeletedAt = iso, UpdatedAt = iso }, t => t.Id),
                };
                entityId = task.Id;
                break;
            }
            case "task.restore":
            {
                // Mirror of task.delete: the task is found in the bin, its DeletedAt is cleared,
                // and it is put at the front of the live list.
                var task = current.DeletedTasks.FirstOrDefault(t => t.Id == Str(action, "taskId"));
                if (task is null) return null;
                state = current with
                {
                    DeletedTasks = current.DeletedTasks.Where(t => t.Id != task.Id).ToList(),
                    Tasks = Upsert(current.Tasks, task with { DeletedAt = null, UpdatedAt = iso }, t => t.Id),
                };
                entityId = task.Id;
                break;
            }
            case "person.save":
            {
                var person = Read<PersonRecord>(action, "person");
                if (person is null) return null;
                state = current with
                {
                    People = Upsert(current.People, person with { UpdatedAt = iso }, p => p.Id),
                };
                entityId = person.Id;
                title = person.Name;
                break;
            }
            case "person.batch":
            {
                // Same batch rule as task.batch: a missing array still logs, and the last person
                // listed ends up first.
                var people = Read<List<PersonRecord>>(action, "people") ?? new List<PersonRecord>();
                var list = current.People;
                foreach (var person in people)
                {
                    list = Upsert(list, person with { UpdatedAt = iso }, p => p.Id);
                }
                state = current with { People = list };
                break;
            }
            case "person.delete":
                // No existence check is made here, unlike task.delete, so an unknown personId
                // still returns a state and writes an activity entry.
                state = current with { People = current.People.Where(p => p.Id != Str(action, "personId")).ToList() };
                entityId = Str(action, "personId");
                break;
            case "category.save":
            {
                var category = Read<CategoryRecord>(action, "category");
                if (category is null) return null;
                state = current with
                {
                    Categories = Upsert(current.Categories, category with { UpdatedAt = iso }, c => c.Id),
                };
                entityId = category.Id;
                title = category.Name;
                break;
            }
            case "category.delete":
                state = current with { Categories = current.Categories.Where(c => c.Id != Str(action, "categoryId")).ToList() };
                entityId = Str(action, "categoryId");
                break;
            case "settings.save":
            {
                // The settings patch must be a JSON object. Anything else, or no patch at all,
                // applies nothing.
                if (action["settings"] is not JsonObject patch) return null;
                // Current settings are serialized to a node so the patch can be merged at the top
                // level. A key in the patch replaces the whole value under that key, nested
                // objects included, and keys the patch leaves out keep their current values.
                var merged = JsonSerializer.SerializeToNode(current.Settings, SteadyJson.Options)!.AsObject();
                foreach (var (key, value) in patch)
                {
                    // Each value is cloned because a JsonNode can belong to only one parent, and
                    // the original still belongs to the patch. A JSON null in the patch sets that
                    // key to null.
                    merged[key] = value?.DeepClone();
                }
                // If the merged JSON deserializes to null, the current settings are kept.
                var settings = merged.Deserialize<AppSettings>(SteadyJson.Options);
                state = current with { Settings = settings ?? current.Settings };
                break;
            }
            case "routine.save":
            {
                var routine = Read<RoutineRecord>(action, "routine");
                if (routine is null) return null;
                state = current with
                {
                    Routines = Upsert(current.Routines, routine with { UpdatedAt = iso }, r => r.Id),
                };
                entityId = routine.Id;
                title = routine.Name;
                break;
            }
            case "routine.toggle":
            {
                var id = Str(action, "routineId");
                // Only an integer "enabled" value is used as the target state. Any other value,
                // including a boolean, falls back to a toggle in which 0 becomes 1 and every
                // nonzero value becomes 0, so Enabled 2 becomes 0.
                int? target = action["enabled"] is JsonValue v && v.TryGetValue<int>(out var e) ? e : null;
                state = current with
                {
                    Routines = current.Routines
                        .Select(r => r.Id != id ? r : r with
                        {
                            Enabled = target ?? (r.Enabled == 0 ? 1 : 0),
                            UpdatedAt = iso,
                        })
                        .ToList(),
                };
                entityId = id;
                break;
            }
            case "routine.complete":
            {
                var id = Str(action, "routineId");
                // A routine that already holds today's date is left untouched, UpdatedAt included,
                // so completing it twice on one day adds a single entry. An unknown routineId
                // still returns a state and logs.
                var today = iso[..10];
                state = current with
                {
                    Routines = current.Routines
                        .Select(r => r.Id != id || r.CompletionHistory.Contains(today) ? r : r with
                        {
                            CompletionHistory = [.. r.CompletionHistory, today],
                            UpdatedAt = iso,
                        })
                        .ToList(),
                };
                entityId = id;
                break;
            }
            case "routine.delete":
                state = current with { Routines = current.Routines.Where(r => r.Id != Str(action, "routineId")).ToList() };
                entityId = Str(action, "routineId");
                break;
            case "checklist.save":
            {
                var checklist = Read<ChecklistRecord>(action, "checklist");
                if (checklist is null) return null;
                state = current with
                {
                    Checklists = Upsert(current.Checklists, checklist with { UpdatedAt = iso }, c => c.Id),
                };
                entityId = checklist.Id;
                title = checklist.Title;
                break;
            }
            case "checklist.delete":
                state = current with { Checklists = current.Checklists.Where(c => c.Id != Str(action, "checklistId")).ToList() };
                entityId = Str(action, "checklistId");
                break;
            case "note.save":
            {
                var note = Read<NoteRecord>(action, "note");
                if (note is null) return null;
                var existing = current.Notes.FirstOrDefault(n => n.Id == note.Id);
                // Checking for the key rather than the value lets a patch send "pinnedAt": null to
                // unpin. A patch that leaves the key out keeps the pin time the stored note
                // already has.
                var notePatch = action["note"]!.AsObject();
                var carry = notePatch.ContainsKey("pinnedAt");
                // CreatedAt is kept from the stored note when that value is non-empty, otherwise
                // taken from the incoming note when non-empty, and otherwise set to now. Saving a
                // note also clears any DeletedAt.
                note = note with
                {
                    PinnedAt = carry ? note.PinnedAt : existing?.PinnedAt,
                    CreatedAt = existing?.CreatedAt is { Length: > 0 } c ? c : note.CreatedAt is { Length: > 0 } n ? n : iso,
                    UpdatedAt = iso,
                    DeletedAt = null,
                };
                state = current with
                {
                    Notes = Upsert(current.Notes, note, n => n.Id),
                };
                entityId = note.Id;
                title = note.Title;
                break;
            }
            case "note.delete":
                state = current with { Notes = current.Notes.Where(n => n.Id != Str(action, "noteId")).ToList() };
                entityId = Str(action, "noteId");
                break;
            case "focus.save":
            {
                // Unlike the other saves, focus sessions are stored exactly as received, with no
                // UpdatedAt stamp.
                var session = Read<FocusSessionRecord>(action, "session");
                if (session is null) return null;
                state = current with
                {
                    Sessions = Upsert(current.Sessions, session, s => s.Id),
                };
                entityId = session.Id;
                break;
            }
            case "focus.delete":
                state = current with
                {
                    Sessions = current.Sessions.Where(s => s.Id != Str(action, "sessionId")).ToList(),
                };
                entityId = Str(action, "sessionId");
                break;
            case "expense.save":
            {
                var expense = Read<ExpenseRecord>(action, "expense");
                if (expense is null) return null;
                // As with tasks, saving an expense also takes it out of DeletedExpenses.
                expense = expense with { UpdatedAt = iso };
                state = current with
                {
                    Expenses = Upsert(current.Expenses, expense, e => e.Id),
                    DeletedExpenses = current.DeletedExpenses.Where(e => e.Id != expense.Id).ToList(),
                };
                entityId = expense.Id;
                title = expense.Merchant;
                break;
            }
            case "expense.delete":
            {
                // Same move-to-bin rule as task.delete: the expense must be live, or nothing is
                // applied.
                var expense = current.Expenses.FirstOrDefault(e => e.Id == Str(action, "expenseId"));
                if (expense is null) return null;
                state = current with
                {
                    Expenses = current.Expenses.Where(e => e.Id != expense.Id).ToList(),
                    DeletedExpenses = Upsert(current.DeletedExpenses, expense with { DeletedAt = iso, UpdatedAt = iso }, e => e.Id),
                };
                entityId = expense.Id;
                break;
            }
            case "expense.restore":
            {
                // Restore finds the expense in DeletedExpenses, clears DeletedAt and puts it at
                // the front of the live list.
                var expense = current.DeletedExpenses.FirstOrDefault(e => e.Id == Str(action, "expenseId"));
                if (expense is null) return null;
                state = current with
                {
                    DeletedExpenses = current.DeletedExpenses.Where(e => e.Id != expense.Id).ToList(),
                    Expenses = Upsert(current.Expenses, expense with { DeletedAt = null, UpdatedAt = iso }, e => e.Id),
                };
                entityId = expense.Id;
                break;
            }
            case "account.save":
            {
                var account = Read<AccountRecord>(action, "account");
                if (account is null) return null;
                state = current with
                {
                    Accounts = Upsert(current.Accounts, account with { UpdatedAt = iso }, a => a.Id),
                };
                entityId = account.Id;
                title = account.Name;
                break;
            }
            case "account.delete":
                state = current with { Accounts = current.Accounts.Where(a => a.Id != Str(action, "accountId")).ToList() };
                entityId = Str(action, "accountId");
                break;
            // One branch serves both kinds. Archive sets ArchivedAt to now and unarchive clears
            // it, and both stamp UpdatedAt even on an account that is already in that state.
            case "account.archive":
            case "account.unarchive":
            {
                var id = Str(action, "accountId");
                var archived = type == "account.archive" ? iso : null;
                state = current with
                {
                    Accounts = current.Accounts
                        .Select(a => a.Id != id ? a : a with { ArchivedAt = archived, UpdatedAt = iso })
                        .ToList(),
                };
                entityId = id;
                break;
            }
            case "account-adjustment.save":
            {
                var adjustment = Read<AccountAdjustmentRecord>(action, "accountAdjustment");
                if (adjustment is null) return null;
                state = current with
                {
                    AccountAdjustments = Upsert(current.AccountAdjustments, adjustment with { UpdatedAt = iso }, a => a.Id),
                };
                entityId = adjustment.Id;
                break;
            }
            case "account-adjustment.delete":
                state = current with
                {
                    AccountAdjustments = current.AccountAdjustments.Where(a => a.Id != Str(action, "accountAdjustmentId")).ToList(),
                };
                entityId = Str(action, "accountAdjustmentId");
                break;
            case "finance-category.save":
            {
                var category = Read<FinanceCategoryRecord>(action, "financeCategory");
                if (category is null) return null;
                state = current with
                {
                    FinanceCategories = Upsert(current.FinanceCategories, category with { UpdatedAt = iso }, c => c.Id),
                };
                entityId = category.Id;
                title = category.Name;
                break;
            }
            case "transfer.save":
            {
                var transfer = Read<TransferRecord>(action, "transfer");
                if (transfer is null) return null;
                state = current with
                {
                    Transfers = Upsert(current.Transfers, transfer with { UpdatedAt = iso }, t => t.Id),
                };
                entityId = transfer.Id;
                break;
            }
            case "transfer.delete":
                state = current with { Transfers = current.Transfers.Where(t => t.Id != Str(action, "transferId")).ToList() };
                entityId = Str(action, "transferId");
                break;
            default:
                // Undo, imports and any other kind are not applied locally;
                // they are only queued.
                return null;
        }

        // Activity entries get a fresh local id. EntityType is the text before the first dot, so
        // "account-adjustment.save" gives "account-adjustment". The summary swaps dots for spaces
        // and adds the title when there is one, so a saved note titled Groceries reads "note save
        // · Groceries".
        var entry = new ActivityRecord
        {
            Id = Ids.New("local-activity"),
            EntityType = type.Split('.')[0] is { Length: > 0 } kind ? kind : "offline",
            EntityId = entityId,
            Action = type,
            Summary = type.Replace('.', ' ') + (title.Length > 0 ? " · " + title : ""),
            // The "before" snapshot is unknowable offline.
            BeforeJson = null,
            AfterJson = action.ToJsonString(SteadyJson.Options),
            CreatedAt = iso,
            UndoneAt = null,
        };
        // The new entry goes first, and only the 79 most recent existing entries are kept, so the
        // history holds at most 80 entries.
        return state with
        {
            Activity = new List<ActivityRecord> { entry }.Concat(current.Activity.Take(79)).ToList(),
        };
    }

    /// <summary>
    /// A one-line human description of a queued action, for the pending list.
    /// </summary>
    public static string Describe(JsonObject action)
    {
        // Reads a string field nested inside the payload object and uses the fallback when the
        // payload, the field or its text is missing or empty.
        string Title(string key, string field, string fallback) =>
            action[key]?[field]?.GetValue<string>() is { Length: > 0 } text ? text : fallback;
        // A missing or non-array value counts as 0, which gives labels like "Save 0 captured
        // tasks".
        int Count(string key) => action[key] is JsonArray a ? a.Count : 0;

        var type = Actions.TypeOf(action);
        // Some kinds listed here, such as note.restore, activity.undo and the money imports, get a
        // label even though Apply returns null for them. Any kind not listed is shown as its raw
        // type string.
        return type switch
        {
            "task.save" => "Save task: " + Title("task", "title", "Untitled task"),
            "task.batch" => $"Save {Count("tasks")} captured tasks",
            "task.delete" => "Delete task",
            "task.restore" => "Restore task",
            "routine.save" => "Save routine: " + Title("routine", "name", "Untitled routine"),
            "routine.toggle" => "Change routine status",
            "routine.complete" => "Mark routine done",
            "routine.delete" => "Remove routine",
            "checklist.save" => "Save checklist: " + Title("checklist", "title", "Untitled checklist"),
            "checklist.delete" => "Remove checklist",
            "note.save" => "Save note: " + Title("note", "title", "Untitled note"),
            "note.delete" => "Remove note",
            "note.restore" => "Restore note",
            "person.save" => "Save person: " + Title("person", "name", "Unnamed person"),
            "person.batch" => $"Import {Count("people")} contacts",
            "person.delete" => "Remove person",
            "category.save" => "Save category: " + Title("category", "name", "Unnamed category"),
            "category.delete" => "Remove category",
            "settings.save" => "Update settings",
            "focus.save" => "Save focus session: " + Title("session", "taskTitle", "Focus session"),
            "focus.delete" => "Remove focus session",
            "expense.save" => "Save payment: " + Title("expense", "merchant", "Unnamed payment"),
            "expense.delete" => "Delete payment",
            "expense.restore" => "Restore payment",
            "account.save" => "Save account: " + Title("account", "name", "Unnamed account"),
            "account.delete" => "Delete account",
            "account.archive" => "Archive account",
            "account.unarchive" => "Restore account",
            "account-adjustment.save" => "Save account balance change",
            "account-adjustment.delete" => "Delete account balance change",
            "finance-category.save" => "Save spending category: " + Title("financeCategory", "name", "Unnamed category"),
            "transfer.save" => "Save account transfer",
            "transfer.delete" => "Delete account transfer",
            "activity.undo" => "Undo an activity",
            "money.import" => "Import statement rows",
            "money.import.undo" => "Undo a statement import",
            _ => type,
        };
    }
}
