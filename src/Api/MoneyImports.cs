namespace Steady.Core.Api;

// Statement-file import view shapes.

// Read-only preview shape for an uploaded statement file. Naming/validation/duplicate
// warnings, when present, are plain text for display escaping.
public sealed record ImportPreview
{
    /// <summary>
    /// The init accessor turns a null into "", so FileName is never null, even when an initializer
    /// passes null explicitly.
    /// </summary>
    public string FileName { get; init => field = value ?? ""; } = "";

    // Null until mapping chooses a generic.
    public ImportPreset? Preset { get; init; }
    public string? Source { get; init; }

    // Present only for a generic mapping the caller supplies.
    public ImportMapping? Mapping { get; init; }

    // The upload's signature, echoed back to import the exact same
    // already-parsed upload.
    public string Signature { get; init => field = value ?? ""; } = "";

    // Full coerced rows (header + data), so the mapping page can rebuild the
    // statement file itself. Null-safe; empty when there was no parseable file.
    public List<List<string>> Grid { get; init => field = value ?? new(); } = new();

    // True when mapping is still needed (nonempty grid, no chosen mapping).
    public bool NeedsMapping { get; init; }

    // Target account, or "" for new account from file.
    public string AccountId { get; init => field = value ?? ""; } = "";

    /// <summary>
    /// Defaults to a fresh summary, so Summary is non-null unless an initializer sets it to null.
    /// </summary>
    public ImportSummaryInfo Summary { get; init; } = new();
    /// <summary>
    /// Null is stored as an empty list; an unparseable upload therefore shows zero rows rather than
    /// null.
    /// </summary>
    public List<ImportPreviewRow> Rows { get; init => field = value ?? new(); } = new();

    // Plain-text review-only warnings.
    public List<string> Warnings { get; init => field = value ?? new(); } = new();

    // Detected card/cash kind badge, for review only.
    public StatementKindInfo StatementKind { get; init => field = value ?? new(); } = new();

    // True when an explicitly chosen account's type disagrees with the detected
    // kind. Purely a review nudge, which lets the client prompt before commit.
    public bool KindMismatch { get; init; }
    /// <summary>
    /// Null is stored as "", so an absent match reads as an empty id rather than null.
    /// </summary>
    public string MatchingAccountId { get; init => field = value ?? ""; } = "";
}

// Compact summary for one committed previous import; it carries no raw rows.
public sealed record MoneyImportSummary
{
    public string Id { get; init => field = value ?? ""; } = "";
    public string AccountId { get; init => field = value ?? ""; } = "";
    public string AccountName { get; init => field = value ?? ""; } = "";
    public string FileName { get; init => field = value ?? ""; } = "";
    public string PresetId { get; init => field = value ?? ""; } = "";
    /// <summary>
    /// Plain ints, so an unset count reads as zero.
    /// </summary>
    public int CreatedCount { get; init; }
    public int SkippedCount { get; init; }
    /// <summary>
    /// Unlike the string fields above, the period bounds stay null when unset; they are not coerced
    /// to "".
    /// </summary>
    public string? PeriodStart { get; init; }
    public string? PeriodEnd { get; init; }
    public string CreatedAt { get; init => field = value ?? ""; } = "";
}

// Import history; Imports may be empty but is never null.
public sealed record MoneyImportList
{
    /// <summary>
    /// A null assignment becomes an empty list, so callers can enumerate Imports without a null
    /// check.
    /// </summary>
    public List<MoneyImportSummary> Imports { get; init => field = value ?? new(); } = new();
}

public sealed record AttachmentUpload
{
    public AttachmentRecord? Attachment { get; init; }
}

// Raw uploaded file: its bytes, name and optional content type.
public sealed record UploadFile(byte[] Bytes, string FileName, string? ContentType);
