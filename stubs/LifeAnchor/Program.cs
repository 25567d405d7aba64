// Stand-in for the Life Anchor service, which can't be had here: the /api/v1 routes that
// Steady.Core's SteadyApi, FilesApi and Workspace call, in memory, per user. Mail and the codes an
// authenticator would show are printed on the console and kept in Store.Outbox. Transcription does
// no speech recognition: it returns the text of a text/plain upload and refuses anything else.
// Start: dotnet run --project stubs/LifeAnchor -- --urls http://127.0.0.1:5080
using System.Text.Json;
using System.Text.Json.Nodes;
using Steady.Core.Api;
using Steady.Core.Json;
using Steady.Core.Logic;
using Steady.Core.Models;
using Steady.Stubs.LifeAnchor;

LifeAnchorServer.Build(args).Run();

namespace Steady.Stubs.LifeAnchor
{
    public static class LifeAnchorServer
    {
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
            var config = builder.Configuration;
            var store = new Store(config.GetValue("LifeAnchor:AccessTokenSeconds", 900), config.GetValue("LifeAnchor:StateWindow", 100));
            store.Seed(config["LifeAnchor:Seed"] ?? Path.Combine(AppContext.BaseDirectory, "seed.json"));
            builder.Services.AddSingleton(store);
            var app = builder.Build();
            Auth(app, store);
            Data(app, store);
            Files(app, store);
            return app;
        }

        private static DateTimeOffset Now => DateTimeOffset.UtcNow;

        public static IResult Json(object value, int status = 200) => Results.Json(value, SteadyJson.Options, statusCode: status);

        public static IResult Error(int status, string code, string message) =>
            Json(new { error = new { code, message, requestId = Ids.New("req") } }, status);

        private static IResult Unauthorized() => Error(401, "unauthorized", "Your session has ended. Sign in again.");

        private static async Task<JsonObject> Body(HttpRequest request)
        {
            try { return await JsonSerializer.DeserializeAsync<JsonObject>(request.Body, SteadyJson.Options) ?? []; }
            catch (JsonException) { return []; }
        }

        /// <summary>Runs a handler for the bearer's account under the store's lock.</summary>
        private static IResult Signed(Store store, HttpRequest request, Func<Account, IResult> handler)
        {
            lock (store)
            {
                var account = store.Bearer(request, Now);
                if (account is null) return Unauthorized();
                try { return handler(account); }
                catch (ActionError e) { return Error(e.Status, e.Code, e.Message); }
                catch (JsonException e) { return Error(400, "invalid_request", e.Message); }
            }
        }

        private static void Auth(WebApplication app, Store store)
        {
            app.MapPost("/api/v1/auth/signup", async (HttpRequest request) =>
            {
                var body = await Body(request);
                var (email, password, name) = (ActionHandler.Str(body, "email").Trim(), ActionHandler.Str(body, "password"), ActionHandler.Str(body, "name").Trim());
                if (email.Length == 0 || password.Length == 0 || name.Length == 0)
                    return Error(400, "invalid_request", "Email, password and name are all needed.");
                lock (store)
                {
                    if (store.Find(email) is not null) return Error(409, "email_taken", "That email already has an account.");
                    var account = new Account { Email = email, Username = email, Name = name, PasswordHash = Store.Hash(password), EmailCode = Store.Code() };
                    store.Accounts.Add(account);
                    store.Send(email, "verify-email", account.EmailCode);
                }
                return Json(new { status = "ok" });
            });

            app.MapPost("/api/v1/auth/verify-email", async (HttpRequest request) =>
            {
                var body = await Body(request);
                lock (store)
                {
                    var account = store.Find(ActionHandler.Str(body, "email"));
                    if (account?.EmailCode is null || account.EmailCode != ActionHandler.Str(body, "code").Trim())
                        return Error(400, "invalid_code", "That code isn't right.");
                    account.Verified = true;
                    account.EmailCode = null;
                }
                return Json(new { status = "ok" });
            });

            app.MapPost("/api/v1/auth/login", async (HttpRequest request) =>
            {
                var body = await Body(request);
                lock (store)
                {
                    var account = store.Find(ActionHandler.Str(body, "identifier"));
                    if (account is null || account.PasswordHash != Store.Hash(ActionHandler.Str(body, "password")))
                        return Error(401, "invalid_credentials", "That email or password isn't right.");
                    if (!account.Verified) return Error(403, "email_not_verified", "Confirm your email first.");
                    var device = ActionHandler.Str(body, "deviceToken");
                    var trusted = account.TrustedDevices.Contains(device);
                    if (account.TwoFactor && !trusted)
                    {
                        var pendingToken = "pt-" + Guid.NewGuid().ToString("N");
                        var code = Store.Code();
                        store.Pending[pendingToken] = new PendingLogin(account.Id, code, Now.AddMinutes(10));
                        store.Send(account.Email, "sign-in-code", code);
                        return Json(new LoginResponse { Status = "otp_required", PendingToken = pendingToken });
                    }
                    return Json(store.SignIn(account, trusted ? device : null, Now));
                }
            });

            app.MapPost("/api/v1/auth/verify-otp", async (HttpRequest request) =>
            {
                var body = await Body(request);
                lock (store)
                {
                    var token = ActionHandler.Str(body, "pendingToken");
                    if (!store.Pending.TryGetValue(token, out var pending) || pending.Expires <= Now ||
                        pending.Code != ActionHandler.Str(body, "code").Trim())
                        return Error(400, "invalid_code", "That code isn't right.");
                    store.Pending.Remove(token);
                    return Json(store.SignInTrusted(store.ById(pending.UserId)!, Now));
                }
            });

            app.MapPost("/api/v1/auth/push-requests", async (HttpRequest request) =>
            {
                var body = await Body(request);
                lock (store)
                {
                    if (!store.Pending.TryGetValue(ActionHandler.Str(body, "pendingToken"), out var pending) || pending.Expires <= Now)
                        return Error(400, "invalid_request", "That sign-in is no longer waiting.");
                    var ticket = new PhoneRequest { Expires = Now.AddMinutes(5), PendingUserId = pending.UserId };
                    store.PhoneRequests[ticket.Id] = ticket;
                    return Json(new { eligible = true, id = ticket.Id, browserSecret = ticket.BrowserSecret, qrToken = ticket.QrToken, expiresAt = Iso.Format(ticket.Expires) });
                }
            });

            app.MapPost("/api/v1/auth/qr/requests", () =>
            {
                lock (store)
                {
                    var ticket = new PhoneRequest { Expires = Now.AddMinutes(5) };
                    store.PhoneRequests[ticket.Id] = ticket;
                    return Json(new { id = ticket.Id, qrToken = ticket.QrToken, browserSecret = ticket.BrowserSecret, expiresAt = Iso.Format(ticket.Expires) });
                }
            });

            app.MapPost("/api/v1/auth/qr/requests/{id}/claim", async (string id, HttpRequest request) =>
            {
                var body = await Body(request);
                lock (store)
                {
                    if (!store.PhoneRequests.TryGetValue(id, out var ticket) || ticket.Status == "used" || ticket.Expires <= Now)
                        return Json(new { status = "gone" });
                    if (ticket.BrowserSecret != ActionHandler.Str(body, "browserSecret"))
                        return Error(403, "forbidden", "This isn't allowed for your account.");
                    if (ticket.Status != "approved") return Json(new { status = ticket.Status });
                    ticket.Status = "used";
                    var account = store.ById(ticket.ApprovedUserId!)!;
                    // An approval on the phone stands in for the code, so this PC is trusted after it.
                    return Json(ticket.PendingUserId is null ? store.SignIn(account, null, Now) : store.SignInTrusted(account, Now));
                }
            });

            foreach (var verdict in new[] { "approve", "deny" })
                app.MapPost($"/api/v1/auth/qr/requests/{{id}}/{verdict}", (string id, HttpRequest request) => Signed(store, request, account =>
                {
                    if (!store.PhoneRequests.TryGetValue(id, out var ticket) || ticket.Status != "pending" || ticket.Expires <= Now)
                        return Error(404, "not_found", "That sign-in request wasn't found.");
                    if (ticket.PendingUserId is not null && ticket.PendingUserId != account.Id)
                        return Error(403, "forbidden", "This isn't allowed for your account.");
                    ticket.Status = verdict == "approve" ? "approved" : "denied";
                    ticket.ApprovedUserId = account.Id;
                    return Json(new { status = ticket.Status });
                }));

            app.MapPost("/api/v1/auth/forgot-password", async (HttpRequest request) =>
            {
                var body = await Body(request);
                lock (store)
                {
                    if (store.Find(ActionHandler.Str(body, "email")) is { } account)
                    {
                        account.ResetCode = Store.Code();
                        store.Send(account.Email, "reset-password", account.ResetCode);
                    }
                }
                return Json(new { status = "ok" });
            });

            app.MapPost("/api/v1/auth/reset-password", async (HttpRequest request) =>
            {
                var body = await Body(request);
                lock (store)
                {
                    var account = store.Find(ActionHandler.Str(body, "email"));
                    if (account?.ResetCode is null || account.ResetCode != ActionHandler.Str(body, "code").Trim() || ActionHandler.Str(body, "newPassword").Length == 0)
                        return Error(400, "invalid_code", "That code isn't right.");
                    account.PasswordHash = Store.Hash(ActionHandler.Str(body, "newPassword"));
                    account.ResetCode = null;
                }
                return Json(new { status = "ok" });
            });

            app.MapPost("/api/v1/auth/refresh", async (HttpRequest request) =>
            {
                var body = await Body(request);
                lock (store)
                {
                    var token = ActionHandler.Str(body, "refreshToken");
                    if (!store.RefreshTokens.Remove(token, out var refresh) || refresh.Expires <= Now || store.ById(refresh.UserId) is not { } account)
                        return Unauthorized();
                    return Json(store.SignIn(account, null, Now));
                }
            });

            app.MapPost("/api/v1/auth/logout", async (HttpRequest request) =>
            {
                var body = await Body(request);
                lock (store) store.RefreshTokens.Remove(ActionHandler.Str(body, "refreshToken"));
                return Json(new { status = "ok" });
            });
        }

        private static void Data(WebApplication app, Store store)
        {
            app.MapGet("/api/v1/state", (HttpRequest request) => Signed(store, request, account =>
                Json(new StateEnvelope { ServerTime = Iso.Format(Now), State = store.Visible(account) })));

            app.MapPost("/api/v1/actions", async (HttpRequest request) =>
            {
                var body = await Body(request);
                var key = request.Headers["Idempotency-Key"].ToString();
                return Signed(store, request, account =>
                {
                    if (key.Length == 0) return Error(400, "invalid_request", "An Idempotency-Key header is needed.");
                    var replayed = account.Mutations.TryGetValue(key, out var mutationId);
                    if (!replayed)
                    {
                        ActionHandler.Apply(account, body, Now);
                        account.Mutations[key] = mutationId = Ids.New("mutation");
                    }
                    return Json(new ActionEnvelope { ServerTime = Iso.Format(Now), MutationId = mutationId!, Replayed = replayed, State = store.Visible(account) });
                });
            });

            app.MapGet("/api/v1/money/history", (HttpRequest request) => Signed(store, request, account =>
                request.Query["kind"].ToString() switch
                {
                    "expenses" => Page(request, account.State.Expenses, e => e.SpentAt, e => e.Id),
                    "transfers" => Page(request, account.State.Transfers, t => t.TransferredAt, t => t.Id),
                    var kind => Error(400, "invalid_request", $"Unknown history kind \"{kind}\"."),
                }));

            app.MapGet("/api/v1/history", (HttpRequest request) => Signed(store, request, account =>
            {
                var state = account.State;
                return request.Query["kind"].ToString() switch
                {
                    HistoryKinds.DoneTasks => Page(request, state.Tasks.Where(t => t.IsDone), t => t.CompletedAt ?? t.UpdatedAt, t => t.Id),
                    HistoryKinds.DeletedTasks => Page(request, state.DeletedTasks, t => t.DeletedAt ?? t.UpdatedAt, t => t.Id),
                    HistoryKinds.DeletedExpenses => Page(request, state.DeletedExpenses, e => e.DeletedAt ?? e.UpdatedAt, e => e.Id),
                    HistoryKinds.Activity => Page(request, state.Activity, e => e.CreatedAt, e => e.Id),
                    HistoryKinds.People => Page(request, state.People, p => p.CreatedAt, p => p.Id),
                    HistoryKinds.Sessions => Page(request, state.Sessions, s => s.StartedAt, s => s.Id),
                    HistoryKinds.Notes => Page(request, state.Notes, n => n.UpdatedAt, n => n.Id),
                    HistoryKinds.DeletedNotes => Page(request, account.DeletedNotes, n => n.DeletedAt ?? n.UpdatedAt, n => n.Id),
                    var kind => Error(400, "invalid_request", $"Unknown history kind \"{kind}\"."),
                };
            }));

            app.MapGet("/api/v1/imports", (HttpRequest request) => Signed(store, request, account =>
                Json(new MoneyImportList
                {
                    Imports = account.Imports.OrderByDescending(i => i.CreatedAt, StringComparer.Ordinal)
                        .Select(i => StatementImport.Summary(account, i)).ToList(),
                })));
        }

        /// <summary>Newest first, strictly below the (before, beforeId) cursor by the kind's own
        /// time, then id.</summary>
        private static IResult Page<T>(HttpRequest request, IEnumerable<T> records, Func<T, string> at, Func<T, string> id)
        {
            var limit = Math.Clamp(int.TryParse(request.Query["limit"], out var n) ? n : 50, 1, 200);
            var before = request.Query["before"].ToString();
            var beforeId = request.Query["beforeId"].ToString();
            var below = Store.Newest(records.Where(r => before.Length == 0 || string.CompareOrdinal(at(r), before) < 0 ||
                    at(r) == before && string.CompareOrdinal(id(r), beforeId) < 0), at, id, limit + 1);
            return Json(new HistoryPage<T> { Records = below.Take(limit).ToList(), HasMore = below.Count > limit });
        }

        private static void Files(WebApplication app, Store store)
        {
            app.MapGet("/api/v1/transcribe", (HttpRequest request) => Signed(store, request, _ => Json(new TranscribeStatus { Configured = true })));

            // No speech recognition here: a text/plain upload stands for what was said.
            app.MapPost("/api/v1/transcribe", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var audio = form.Files["audio"];
                var text = audio is null ? "" : await new StreamReader(audio.OpenReadStream()).ReadToEndAsync();
                return Signed(store, request, _ =>
                    audio is null ? Error(400, "invalid_request", "No recording was sent.")
                    : audio.ContentType?.StartsWith("text/plain", StringComparison.OrdinalIgnoreCase) != true
                        ? Error(415, "unsupported_media_type", "This stand-in transcribes only text/plain uploads.")
                        : Json(new TranscribeResult { Text = text }));
            });

            app.MapPost("/api/v1/imports/preview", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var file = form.Files["file"];
                var bytes = file is null ? [] : await ReadAll(file);
                return Signed(store, request, account =>
                {
                    if (file is null) return Error(400, "invalid_request", "No statement was sent.");
                    var mapping = form["mapping"].ToString() is { Length: > 0 } m ? JsonSerializer.Deserialize<ImportMapping>(m, SteadyJson.Options) : null;
                    var kind = form["statementKind"].ToString();
                    return Json(StatementImport.Preview(account, bytes, file.FileName, form["accountId"].ToString(), mapping, kind.Length > 0 ? kind : null));
                });
            });

            app.MapGet("/api/v1/attachments", (HttpRequest request) => Signed(store, request, account =>
                Json(new AttachmentList { Attachments = account.Attachments.Select(a => a.Record).ToList() })));

            app.MapPost("/api/v1/attachments", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                var file = form.Files["file"];
                var bytes = file is null ? [] : await ReadAll(file);
                return Signed(store, request, account =>
                {
                    var (entityType, entityId, fileName) = (form["entityType"].ToString(), form["entityId"].ToString(), form["fileName"].ToString());
                    if (file is null || entityType.Length == 0 || entityId.Length == 0 || fileName.Length == 0)
                        return Error(400, "invalid_request", "A file, entityType, entityId and fileName are all needed.");
                    var record = new AttachmentRecord
                    {
                        Id = Ids.New("attachment"), EntityType = entityType, EntityId = entityId, FileName = fileName,
                        ContentType = file.ContentType is { Length: > 0 } type ? type : "application/octet-stream",
                        ByteSize = bytes.Length, CreatedAt = Iso.Format(Now),
                    };
                    account.Attachments.Add((record, bytes));
                    return Json(new AttachmentUpload { Attachment = record });
                });
            });

            app.MapGet("/api/v1/attachments/{id}", (string id, HttpRequest request) => Signed(store, request, account =>
                account.Attachments.FirstOrDefault(a => a.Record.Id == id) is { Record: not null } found
                    ? Results.File(found.Bytes, found.Record.ContentType)
                    : Error(404, "not_found", "That wasn't found.")));

            app.MapDelete("/api/v1/attachments/{id}", (string id, HttpRequest request) => Signed(store, request, account =>
                account.Attachments.RemoveAll(a => a.Record.Id == id) > 0
                    ? Json(new { status = "ok" })
                    : Error(404, "not_found", "That wasn't found.")));
        }

        private static async Task<byte[]> ReadAll(IFormFile file)
        {
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer);
            return buffer.ToArray();
        }
    }
}
