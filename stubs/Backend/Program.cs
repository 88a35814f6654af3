// Stand-in for the program's backend, not the product's backend. It serves only the endpoints
// the program calls, with the shapes of the program's own wire records, and keeps its state in
// memory. Verification codes are printed to the console (no text-message service); the
// entitlements answer a free, unpaid plan; the model endpoint answers from the request's own
// messages and calls no tool.
//
// Start: dotnet run --project stubs/Backend -- --urls http://127.0.0.1:5080
//        [--latest-version 0.0.1] [--min-version 0.0.1] [--access-ttl 3600]
using System.Text.Json.Nodes;
using PeldeNor.Stubs.Backend;

var builder = WebApplication.CreateBuilder(args);
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();
var state = new BackendState(
    app.Configuration["latest-version"] ?? "0.0.1",
    app.Configuration["min-version"] ?? "0.0.1",
    int.TryParse(app.Configuration["access-ttl"], out var ttl) ? ttl : 3600);

// ---------------- account ----------------
app.MapPost("/v1/account/auth/send-code", (JsonObject b) => state.SendCode(Str(b, "phone"), Str(b, "purpose")));
app.MapPost("/v1/account/auth/forgot-password/send-code", (JsonObject b) => state.SendCode(Str(b, "phone"), "forgot_password_reset"));
app.MapPost("/v1/account/auth/verify-code", (JsonObject b) => state.VerifyCode(Str(b, "phone"), Str(b, "code"), Str(b, "purpose")));
app.MapPost("/v1/account/auth/set-password", (JsonObject b) => state.SetPassword(Str(b, "phone"), Str(b, "verificationToken"), Str(b, "password")));
app.MapPost("/v1/account/auth/forgot-password/reset", (JsonObject b) => state.ResetPassword(Str(b, "phone"), Str(b, "verificationToken"), Str(b, "newPassword")));
app.MapPost("/v1/account/auth/login-password", (JsonObject b) => state.Login(Str(b, "phone"), Str(b, "password")));
app.MapPost("/v1/account/auth/refresh", (JsonObject b) => state.Refresh(Str(b, "refreshToken")));
app.MapGet("/v1/account/me", (HttpRequest r) => state.Authed(r, a => Results.Json(new JsonObject { ["account"] = a.Profile() })));
app.MapGet("/v1/account/entitlements", (HttpRequest r) => state.Authed(r, a => Results.Json(a.Entitlements())));

// ---------------- notes and calendar ----------------
app.MapGet("/v1/account/notes/sync", (HttpRequest r) => state.Authed(r, a => Results.Json(a.Notes.NotesPage(r.Query["cursor"], r.Query["limit"]))));
app.MapPost("/v1/account/notes/upsert", (HttpRequest r, JsonObject b) => state.Authed(r, a => a.Notes.UpsertNote(b, Str(b, "deviceId"))));
app.MapPost("/v1/account/notes/delete", (HttpRequest r, JsonObject b) => state.Authed(r, a => a.Notes.Delete("noteId", Str(b, "noteId"), NotesDeleted)));
app.MapGet("/v1/account/calendar/sync", (HttpRequest r) => state.Authed(r, a => Results.Json(Collection.CalendarPage(a, r.Query["cursor"], r.Query["limit"]))));
app.MapPost("/v1/account/calendar/events/upsert", (HttpRequest r, JsonObject b) => state.Authed(r, a => a.Events.UpsertCalendar(b, "eventId", Str(b, "deviceId"))));
app.MapPost("/v1/account/calendar/events/delete", (HttpRequest r, JsonObject b) => state.Authed(r, a => a.Events.Delete("eventId", Str(b, "eventId"), CalendarDeleted)));
app.MapPost("/v1/account/calendar/todos/upsert", (HttpRequest r, JsonObject b) => state.Authed(r, a => a.Todos.UpsertCalendar(b, "todoId", Str(b, "deviceId"))));
app.MapPost("/v1/account/calendar/todos/delete", (HttpRequest r, JsonObject b) => state.Authed(r, a => a.Todos.Delete("todoId", Str(b, "todoId"), CalendarDeleted)));

// ---------------- settings, prompts, Quick Echo, model ----------------
app.MapGet("/v1/settings", (HttpRequest r) => state.Authed(r, a => Results.Json(a.Settings)));
app.MapPut("/v1/settings", (HttpRequest r, JsonObject b) => state.Authed(r, a => Results.Json(a.UpdateSettings(b))));
app.MapGet("/v1/prompt/check", (HttpRequest r) => Results.Json(Prompts.Check(r.Query["hash"])));
app.MapGet("/v1/quick-echo/runtime-bundle", (HttpRequest r) => Prompts.RuntimeBundle(r, state.ModelEndpoint(r)));
app.MapPost("/v1/quick-echo/execute", (HttpRequest r, JsonObject b) => state.Authed(r, a => Prompts.Execute(a, Str(b, "slotId"))));
app.MapGet("/v2/model/dispatch", (HttpRequest r) => state.Authed(r, a => Results.Json(state.Dispatch(r))));
app.MapPost("/v2/model/dispatch/report", (HttpRequest r) => state.Authed(r, _ => Results.Json(new JsonObject { ["ok"] = true })));
app.MapPost("/v1/chat/completions", (HttpRequest r, JsonObject b) => state.Granted(r) ? Model.Complete(b) : Results.Json(Error("MODEL_GRANT_INVALID", "unknown grant"), statusCode: 401));
app.MapPost("/v1/events/track", (HttpRequest r, JsonObject b) => state.Authed(r, _ => Results.Json(new JsonObject { ["accepted"] = (b["events"] as JsonArray)?.Count ?? 0 })));
app.MapGet("/v1/app-version-check", (HttpRequest r) => Results.Json(state.VersionCheck(r.Query["version"])));

app.Run();

static string Str(JsonObject body, string name) => body[name] is JsonValue v && v.TryGetValue<string>(out var s) ? s : "";
static JsonObject NotesDeleted(string id, JsonObject rec, long seq) =>
    new() { ["deleted"] = true, ["noteId"] = id, ["deletedAtMs"] = rec["deletedAtMs"]!.GetValue<long>() };
static JsonObject CalendarDeleted(string id, JsonObject rec, long seq) =>
    new() { ["ok"] = true, ["entityId"] = id, ["version"] = rec["version"]!.GetValue<int>(), ["appliedChangeSeq"] = seq.ToString() };
static JsonObject Error(string code, string message) => new() { ["code"] = code, ["message"] = message };
