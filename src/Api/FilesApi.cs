using System.Text;
using System.Text.Json.Nodes;
using Steady.Core.Json;

namespace Steady.Core.Api;

/// <summary>
/// The Life-Anchor endpoints Steady's file buttons use: audio transcription, statement import
/// and attachments.
/// </summary>
public static class FilesApi
{
    /// <summary>Number of confirmed rows the import wizard sends per chunk.</summary>
    public const int ImportChunkSize = 100;

    /// <summary>Whether the host is ready to transcribe.</summary>
    public static async Task<bool> TranscriptionAvailableAsync(this SteadyApi api, CancellationToken cancel = default)
    {
        var status = await api.GetAsync<TranscribeStatus>("/api/v1/transcribe", cancel);
        return status.Configured;
    }

    /// <summary>Sends a recording for transcription and returns the plain text.</summary>
    public static async Task<string> TranscribeAsync(this SteadyApi api, UploadFile recording, CancellationToken cancel = default)
    {
        // The body is passed as a factory, so SendWithContentAsync can build fresh content for
        // each send rather than reuse a consumed one.
        using var response = await api.SendWithContentAsync(HttpMethod.Post, "/api/v1/transcribe", () =>
            new FormBody().File("audio", recording).Build(), cancel);
        var parsed = await SteadyApi.ReadAsync<TranscribeResult>(response, cancel);
        // A missing text field comes back as an empty string rather than null.
        return parsed.Text ?? "";
    }

    /// <summary>
    /// Parses a statement without importing it (POST /api/v1/imports/preview) — the wizard's step.
    /// <paramref name="mapping"/> maps a generic CSV's columns when the format is unrecognized;
    /// <paramref name="accountId"/> is sent along when given.
    /// </summary>
    public static async Task<ImportPreview> PreviewStatementAsync(this SteadyApi api, UploadFile file,
        string? accountId = null, ImportMapping? mapping = null, string? presetId = null,
        string? statementKind = null, CancellationToken cancel = default)
    {
        using var response = await api.SendWithContentAsync(HttpMethod.Post, "/api/v1/imports/preview", () =>
        {
            var body = new FormBody().File("file", file);
            // An empty accountId is left out entirely rather than sent as a blank field.
            if (!string.IsNullOrEmpty(accountId)) body.Text("accountId", accountId);
            if (mapping is not null)
            {
                body.Text("mapping", SteadyJson.Serialize(mapping));
                // presetId is sent only together with a mapping; on its own it is dropped.
                if (!string.IsNullOrEmpty(presetId)) body.Text("presetId", presetId);
            }
            if (!string.IsNullOrEmpty(statementKind)) body.Text("statementKind", statementKind);
            return body.Build();
        }, cancel);
        return await SteadyApi.ReadAsync<ImportPreview>(response, cancel);
    }

    /// <summary>Recent statement imports (GET /api/v1/imports), for the
    /// home screen's Recent Files list.</summary>
    public static async Task<List<MoneyImportSummary>> RecentImportsAsync(this SteadyApi api, CancellationToken cancel = default)
        => (await api.GetAsync<MoneyImportList>("/api/v1/imports", cancel)).Imports;

    /// <summary>Builds the body of one import chunk — the wizard uploads confirmed rows in
    /// chunks of <see cref="ImportChunkSize"/>, all sharing one importId.</summary>
    public static JsonObject ImportChunk(
        string importId, string? accountId, ImportPreview preview,
        IEnumerable<ImportPreviewRow> rows, string statementKind,
        long? openingBalanceCents, ImportMapping? mapping, string? signature)
    {
        var array = new JsonArray();
        foreach (var row in rows)
        {
            var obj = new JsonObject
            {
                ["key"] = row.Key,
                ["date"] = row.Date,
                ["time"] = row.Time,
                ["description"] = row.Description,
                ["amountCents"] = row.AmountCents,
                ["kind"] = row.Kind,
            };
            // Only spending rows carry a category, and only transfer rows carry a counter account;
            // any other kind sends neither.
            if (row.Kind == ImportKinds.Spending) obj["financeCategoryId"] = row.FinanceCategoryId;
            if (row.Kind == ImportKinds.Transfer) obj["counterAccountId"] = row.CounterAccountId;
            array.Add(obj);
        }
        var body = new JsonObject
        {
            ["id"] = importId,
            ["accountId"] = accountId,
            ["fileName"] = preview.FileName,
            ["presetId"] = preview.Preset?.Id ?? "",
            ["periodStart"] = preview.Summary?.PeriodStart,
            ["periodEnd"] = preview.Summary?.PeriodEnd,
            ["rows"] = array,
            ["openingBalanceCents"] = openingBalanceCents,
            ["statementKind"] = statementKind,
        };
        // The mapping is serialized with this chunk's statementKind written over its own, so both
        // fields always agree.
        if (mapping is not null)
            body["mapping"] = JsonNode.Parse(SteadyJson.Serialize(mapping with { StatementKind = statementKind }))!;
        // The signature is added only when given, unlike the fields above that are sent as null.
        if (signature is not null) body["signature"] = signature;
        return body;
    }

    /// <summary>
    /// Receipt attachments (GET /api/v1/attachments), listed for the wizard's receipts step.
    /// </summary>
    public static async Task<List<AttachmentRecord>> AttachmentsAsync(this SteadyApi api, CancellationToken cancel = default)
        => (await api.GetAsync<AttachmentList>("/api/v1/attachments", cancel)).Attachments;

    /// <summary>Attaches a file to a record (e.g. entityType "transaction") — POST /api/v1/attachments, multipart.</summary>
    public static async Task<AttachmentRecord> AttachAsync(this SteadyApi api, string entityType, string entityId, UploadFile file, CancellationToken cancel = default)
    {
        using var response = await api.SendWithContentAsync(HttpMethod.Post, "/api/v1/attachments", () =>
            new FormBody().File("file", file).Text("entityType", entityType).Text("entityId", entityId).Text("fileName", file.FileName).Build(), cancel);
        var parsed = await SteadyApi.ReadAsync<AttachmentUpload>(response, cancel);
        // A success response with no attachment is raised as an ApiException with status 500, so
        // callers never get null back.
        return parsed.Attachment ?? throw new ApiException(500, "empty_response", "Life Anchor returned an empty response.", "");
    }

    /// <summary>Raw bytes of an attachment by id (GET /api/v1/attachments/{id}).</summary>
    public static async Task<byte[]> AttachmentBytesAsync(this SteadyApi api, string attachmentId, CancellationToken cancel = default)
    {
        // The id is escaped so a slash or question mark in it stays inside one path segment.
        using var response = await api.SendAsync(HttpMethod.Get, $"/api/v1/attachments/{Uri.EscapeDataString(attachmentId)}", null, null, cancel);
        // The status is checked before reading, so an error body is never handed back as
        // attachment bytes.
        await SteadyApi.EnsureSuccessAsync(response, cancel);
        return await response.Content.ReadAsByteArrayAsync(cancel);
    }

    /// <summary>Deletes an attachment by id (DELETE /api/v1/attachments/{id}).</summary>
    public static async Task RemoveAttachmentAsync(this SteadyApi api, string attachmentId, CancellationToken cancel = default)
    {
        using var response = await api.SendAsync(HttpMethod.Delete, $"/api/v1/attachments/{Uri.EscapeDataString(attachmentId)}", null, null, cancel);
        await SteadyApi.EnsureSuccessAsync(response, cancel);
    }


    /// <summary>Extensions the bank-statement importer accepts.</summary>
    public static readonly string[] StatementExtensions = { ".pdf", ".xlsx", ".xlsm", ".xls", ".csv", ".tsv", ".txt", ".tab", ".sta", ".mt940", ".940", ".swi", ".asc", ".xml", ".ofx", ".qfx" };

    /// <summary>An expense page older than the cursor (GET /api/v1/money/history?kind=expenses&amp;before=&lt;toIso&gt;&amp;beforeId=&lt;id&gt;), for long-list loading.</summary>
    public static Task<HistoryPage<Steady.Core.Models.ExpenseRecord>> OlderExpensesAsync(this SteadyApi api, (string To, string Id)? cursor, int limit, CancellationToken cancel = default)
        => api.GetAsync<HistoryPage<Steady.Core.Models.ExpenseRecord>>(HistoryPath("expenses", cursor, limit), cancel);

    /// <summary>A transfer page older than the cursor (same endpoint, kind=transfers).</summary>
    public static Task<HistoryPage<Steady.Core.Models.TransferRecord>> OlderTransfersAsync(this SteadyApi api, (string To, string Id)? cursor, int limit, CancellationToken cancel = default)
        => api.GetAsync<HistoryPage<Steady.Core.Models.TransferRecord>>(HistoryPath("transfers", cursor, limit), cancel);

    /// <summary>
    /// Builds the shared history query; the kind text goes into the query string unescaped, so
    /// callers pass plain kind names only.
    /// </summary>
    private static string HistoryPath(string kind, (string To, string Id)? cursor, int limit, string route = "/api/v1/money/history")
    {
        // The limit is clamped into 1..200 before it is sent, so 0 or a negative value asks for
        // one row and 500 asks for 200.
        var path = $"{route}?kind={kind}&limit={Math.Clamp(limit, 1, 200)}";
        // With no cursor this is the newest page. The cursor's To and Id both travel, as before
        // and beforeId, so records sharing one timestamp can still be paged past by id.
        if (cursor is { } c) path += "&before=" + Uri.EscapeDataString(c.To) + "&beforeId=" + Uri.EscapeDataString(c.Id);
        return path;
    }

    /// <summary>A page of any history kind older than the cursor (GET /api/v1/history).</summary>
    public static Task<HistoryPage<T>> OlderAsync<T>(this SteadyApi api, string kind, (string To, string Id)? cursor, int limit, CancellationToken cancel = default)
        => api.GetAsync<HistoryPage<T>>(HistoryPath(kind, cursor, limit, "/api/v1/history"), cancel);

    /// <summary>Attachment content types by extension.</summary>
    public static readonly IReadOnlyDictionary<string, string> AttachmentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".png"] = "image/png", [".webp"] = "image/webp", [".heic"] = "image/heic", [".heif"] = "image/heif", [".pdf"] = "application/pdf" };

    /// <summary>
    /// Multipart body written by hand into one buffer. Parts come out in call order, and Build must
    /// come last because it appends the closing boundary.
    /// </summary>
    private sealed class FormBody
    {
        /// <summary>
        /// A fresh random boundary per body makes it very unlikely that the marker also shows up
        /// inside file bytes.
        /// </summary>
        private readonly string _boundary = "----SteadyForm" + Guid.NewGuid().ToString("N");
        private readonly MemoryStream _body = new();
        public FormBody Text(string name, string value) => Part($"Content-Disposition: form-data; name=\"{Quote(name)}\"", Encoding.UTF8.GetBytes(value));
        public FormBody File(string name, UploadFile file) => Part($"Content-Disposition: form-data; name=\"{Quote(name)}\"; filename=\"{Quote(file.FileName)}\"\r\nContent-Type: {file.ContentType}", file.Bytes);
        private FormBody Part(string headers, byte[] value) { Write($"--{_boundary}\r\n{headers}\r\n\r\n"); _body.Write(value); Write("\r\n"); return this; }
        private void Write(string text) => _body.Write(Encoding.UTF8.GetBytes(text));
        /// <summary>
        /// Quotes, CR and LF are percent-escaped so a name or file name cannot end the quoted
        /// header value or start a new header line.
        /// </summary>
        private static string Quote(string value) => value.Replace("\"", "%22").Replace("\r", "%0D").Replace("\n", "%0A");
        /// <summary>
        /// Build closes the form and copies the buffer into content whose Content-Type carries the
        /// same boundary the parts were written with.
        /// </summary>
        public HttpContent Build() { Write("--" + _boundary + "--\r\n"); return new ByteArrayContent(_body.ToArray()) { Headers = { ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse("multipart/form-data; boundary=" + _boundary) } }; }
    }
}
