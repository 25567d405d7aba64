/*
 * Builds the JSON action messages that sync sends. Each public method passes a fixed type string
 * and one or two named fields to Make. Record payloads are serialized through Node with the shared
 * SteadyJson options, while id-only actions carry the plain string. TypeOf reads the type back for
 * routing. No state is kept, and every call returns a new JsonObject.
 */
using System.Text.Json.Nodes;
using Steady.Core.Json;
using Steady.Core.Models;

namespace Steady.Core.Sync;

// Builders for the sync action messages; each carries a "type" plus its payload fields.
public static class Actions
{
    /// <summary>
    /// Every record payload goes through the one shared options object, so changing
    /// SteadyJson.Options changes the shape of every message built here.
    /// </summary>
    private static JsonNode? Node<T>(T value) => System.Text.Json.JsonSerializer.SerializeToNode(value, SteadyJson.Options);

    /// <summary>
    /// Sets "type" first, then assigns the fields in order with the indexer. A repeated key keeps
    /// its last value, and a field named "type" would overwrite the type. A null value is stored as
    /// JSON null.
    /// </summary>
    private static JsonObject Make(string type, params (string Key, JsonNode? Value)[] fields)
    {
        var o = new JsonObject { ["type"] = type };
        // A JsonNode can have only one parent, so passing a node that already belongs to another
        // tree makes this assignment throw.
        foreach (var (key, value) in fields) o[key] = value;
        return o;
    }

    public static JsonObject TaskSave(TaskRecord task, string? linkedExpenseId = null, bool manageExpenseLink = false)
    {
        var o = Make("task.save", ("task", Node(task)));
        // The link fields appear only when manageExpenseLink is true, and a null id is then sent
        // as an empty string. For example, TaskSave(t, null, true) gives linkedExpenseId "" and
        // manageExpenseLink true. TaskSave(t, "e1") adds neither field, so the id is dropped.
        if (manageExpenseLink) { o["linkedExpenseId"] = linkedExpenseId ?? ""; o["manageExpenseLink"] = true; }
        return o;
    }

    /// <summary>
    /// ToList reads the sequence once before serializing it as a JSON array, and an empty sequence
    /// gives [].
    /// </summary>
    public static JsonObject TaskBatch(IEnumerable<TaskRecord> tasks) => Make("task.batch", ("tasks", Node(tasks.ToList())));
    /// <summary>
    /// The id string converts implicitly to a JSON string value.
    /// </summary>
    public static JsonObject TaskDelete(string taskId) => Make("task.delete", ("taskId", taskId));
    public static JsonObject TaskRestore(string taskId) => Make("task.restore", ("taskId", taskId));

    public static JsonObject PersonSave(PersonRecord person) => Make("person.save", ("person", Node(person)));
    public static JsonObject PersonBatch(IEnumerable<PersonRecord> people) => Make("person.batch", ("people", Node(people.ToList())));
    public static JsonObject PersonDelete(string personId) => Make("person.delete", ("personId", personId));
    public static JsonObject CategorySave(CategoryRecord category) => Make("category.save", ("category", Node(category)));
    public static JsonObject CategoryDelete(string categoryId) => Make("category.delete", ("categoryId", categoryId));

    /// <summary>
    /// The caller's settings object is attached as it is, not copied. It must not already have a
    /// parent, and afterwards it belongs to the returned action.
    /// </summary>
    public static JsonObject SettingsSave(JsonObject partialSettings) => Make("settings.save", ("settings", partialSettings));

    public static JsonObject RoutineSave(RoutineRecord routine) => Make("routine.save", ("routine", Node(routine)));
    /// <summary>
    /// The enabled flag is sent as the number 1 or 0, not as a JSON boolean.
    /// </summary>
    public static JsonObject RoutineToggle(string routineId, bool enabled) => Make("routine.toggle", ("routineId", routineId), ("enabled", enabled ? 1 : 0));
    public static JsonObject RoutineComplete(string routineId) => Make("routine.complete", ("routineId", routineId));
    public static JsonObject RoutineDelete(string routineId) => Make("routine.delete", ("routineId", routineId));

    public static JsonObject ChecklistSave(ChecklistRecord checklist) => Make("checklist.save", ("checklist", Node(checklist)));
    public static JsonObject ChecklistDelete(string checklistId) => Make("checklist.delete", ("checklistId", checklistId));

    public static JsonObject NoteSave(NoteRecord note) => Make("note.save", ("note", Node(note)));
    public static JsonObject NoteDelete(string noteId) => Make("note.delete", ("noteId", noteId));
    public static JsonObject NoteRestore(string noteId) => Make("note.restore", ("noteId", noteId));

    public static JsonObject FocusSave(FocusSessionRecord session) => Make("focus.save", ("session", Node(session)));
    public static JsonObject FocusDelete(string sessionId) => Make("focus.delete", ("sessionId", sessionId));

    public static JsonObject ExpenseSave(ExpenseRecord expense) => Make("expense.save", ("expense", Node(expense)));
    public static JsonObject ExpenseDelete(string expenseId) => Make("expense.delete", ("expenseId", expenseId));
    public static JsonObject ExpenseRestore(string expenseId) => Make("expense.restore", ("expenseId", expenseId));

    public static JsonObject AccountSave(AccountRecord account) => Make("account.save", ("account", Node(account)));
    public static JsonObject AccountDelete(string accountId) => Make("account.delete", ("accountId", accountId));
    public static JsonObject AccountArchive(string accountId) => Make("account.archive", ("accountId", accountId));
    public static JsonObject AccountUnarchive(string accountId) => Make("account.unarchive", ("accountId", accountId));
    /// <summary>
    /// Hyphenated type names pair with camelCase field keys, such as "account-adjustment.save" with
    /// "accountAdjustment".
    /// </summary>
    public static JsonObject AdjustmentSave(AccountAdjustmentRecord adjustment) => Make("account-adjustment.save", ("accountAdjustment", Node(adjustment)));
    public static JsonObject AdjustmentDelete(string adjustmentId) => Make("account-adjustment.delete", ("accountAdjustmentId", adjustmentId));
    public static JsonObject FinanceCategorySave(FinanceCategoryRecord category) => Make("finance-category.save", ("financeCategory", Node(category)));
    public static JsonObject TransferSave(TransferRecord transfer) => Make("transfer.save", ("transfer", Node(transfer)));
    public static JsonObject TransferDelete(string transferId) => Make("transfer.delete", ("transferId", transferId));

    // The import payload is forwarded as given.
    public static JsonObject MoneyImport(JsonNode moneyImport) => Make("money.import", ("moneyImport", moneyImport));
    /// <summary>
    /// This undoes an import by its id alone. No payload is sent again.
    /// </summary>
    public static JsonObject MoneyImportUndo(string importId) => Make("money.import.undo", ("importId", importId));

    /// <summary>
    /// Refers to an activity event by id. The action carries nothing beyond that id.
    /// </summary>
    public static JsonObject ActivityUndo(string eventId) => Make("activity.undo", ("eventId", eventId));

    // Convenience for routing: the action's "type" string, or empty if missing.
    public static string TypeOf(JsonObject action) => action["type"]?.GetValue<string>() ?? "";
}
