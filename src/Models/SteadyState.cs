/*
 * Defines the record that carries the full synced state: one list per kind of record, plus
 * settings and the session-carry map.
 */
namespace Steady.Core.Models;

/// <summary>
/// The whole synced state. Lists turn null into empty, so a body missing a field never yields
/// null; SessionCarry alone may be null (Planning reads it as empty).
/// </summary>
public sealed record SteadyState
{
    public static SteadyState Empty { get; } = new();

    /// <summary>
    /// Each list property gets [] from its initializer when a field is absent, and the init
    /// accessor swaps an explicit null for []: deserializing {"tasks": null} yields an empty Tasks
    /// list.
    /// </summary>
    public List<TaskRecord> Tasks { get; init => field = value ?? []; } = [];
    public List<TaskRecord> DeletedTasks { get; init => field = value ?? []; } = [];
    public List<PersonRecord> People { get; init => field = value ?? []; } = [];
    public List<CategoryRecord> Categories { get; init => field = value ?? []; } = [];
    /// <summary>
    /// A null Settings is replaced by a new AppSettings, so reading a setting never needs a null
    /// check.
    /// </summary>
    public AppSettings Settings { get; init => field = value ?? new(); } = new();
    public List<RoutineRecord> Routines { get; init => field = value ?? []; } = [];
    public List<ChecklistRecord> Checklists { get; init => field = value ?? []; } = [];
    public List<NoteRecord> Notes { get; init => field = value ?? []; } = [];
    public List<FocusSessionRecord> Sessions { get; init => field = value ?? []; } = [];
    /// <summary>
    /// The one property with no initializer or null guard: absent in a body, it stays null.
    /// </summary>
    public Dictionary<string, long>? SessionCarry { get; init; }
    public List<ExpenseRecord> Expenses { get; init => field = value ?? []; } = [];
    public List<ExpenseRecord> DeletedExpenses { get; init => field = value ?? []; } = [];
    public List<AccountRecord> Accounts { get; init => field = value ?? []; } = [];
    public List<AccountAdjustmentRecord> AccountAdjustments { get; init => field = value ?? []; } = [];
    public List<FinanceCategoryRecord> FinanceCategories { get; init => field = value ?? []; } = [];
    public List<TransferRecord> Transfers { get; init => field = value ?? []; } = [];
    public List<ActivityRecord> Activity { get; init => field = value ?? []; } = [];
}
