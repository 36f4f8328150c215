// A stand-in for Lupa's server, which can't be had here: the account API under /app-api and the AI
// gateway under /api, in memory, with no AI behind it. Each answer is put together from the
// request itself. Start: dotnet run --project stubs/LupaServer -- --urls http://127.0.0.1:5080
using System.Security.Cryptography;

namespace LupaServer;

public static class Program
{
    // The daily limits of src/Models/Plan.cs.
    private static readonly Dictionary<string, int> DailyTokens = new()
    {
        ["free"] = 6000, ["start"] = 55000, ["pro"] = 140000, ["family"] = 85000,
    };

    public static void Main(string[] args) => Create(args).Run();

    /// <summary>
    /// The app, not yet started. "--TokenMinutes N" sets how long a gateway key lives (60 by default).
    /// </summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var tokenLifetime = TimeSpan.FromMinutes(builder.Configuration.GetValue("TokenMinutes", 60));
        var store = new Store();

        var api = app.MapGroup("/app-api");
        api.MapPost("/auth/register", (RegisterBody body) =>
        {
            var email = body.Email.Trim().ToLowerInvariant();
            if (BadInput(body.Name, email, body.Password) is { } bad)
                return bad;
            lock (store)
            {
                if (store.Users.Values.Any(u => u.Email == email))
                    return Results.Conflict(new { error = "email_taken" });
                var user = new User(++store.LastId, email, body.Name.Trim(), body.Password, DateTimeOffset.UtcNow);
                store.Users[user.Id] = user;
                return Results.Ok(new { session = store.NewSession(user), user = store.Describe(user) });
            }
        });
        api.MapPost("/auth/login", (LoginBody body) =>
        {
            lock (store)
            {
                var user = store.Users.Values.FirstOrDefault(u => u.Email == body.Email.Trim().ToLowerInvariant());
                if (user is null || user.Password != body.Password)
                    return Results.Json(new { error = "wrong_credentials" }, statusCode: 401);
                return Results.Ok(new { session = store.NewSession(user), user = store.Describe(user) });
            }
        });
        api.MapPost("/auth/logout", (HttpRequest request) =>
            store.WithSession(request, (user, session) => { store.Sessions.Remove(session); return Results.NoContent(); }));
        api.MapGet("/me", (HttpRequest request) =>
            store.WithSession(request, (user, _) => Results.Ok(store.Describe(user))));
        api.MapPatch("/me", (HttpRequest request, NameBody body) => store.WithSession(request, (user, _) =>
        {
            if (BadInput(body.Name, user.Email, user.Password) is { } bad)
                return bad;
            user.Name = body.Name.Trim();
            return Results.Ok(store.Describe(user));
        }));
        api.MapPost("/auth/password", (HttpRequest request, PasswordBody body) => store.WithSession(request, (user, session) =>
        {
            if (user.Password != body.Current)
                return Results.Json(new { error = "wrong_password" }, statusCode: 403);
            if (BadInput(user.Name, user.Email, body.Next) is { } bad)
                return bad;
            user.Password = body.Next;
            // Every other computer must sign in again.
            foreach (var other in store.Sessions.Where(s => s.Value == user.Id && s.Key != session).ToList())
                store.Sessions.Remove(other.Key);
            return Results.NoContent();
        }));
        api.MapPost("/me/delete", (HttpRequest request, DeleteBody body) => store.WithSession(request, (user, _) =>
        {
            if (user.Password != body.Password)
                return Results.Json(new { error = "wrong_password" }, statusCode: 403);
            store.Users.Remove(user.Id);
            foreach (var gone in store.Sessions.Where(s => s.Value == user.Id).ToList())
                store.Sessions.Remove(gone.Key);
            return Results.NoContent();
        }));
        api.MapPost("/token", (HttpRequest request) => store.WithSession(request, (user, _) =>
        {
            var token = NewKey();
            var expires = DateTimeOffset.UtcNow + tokenLifetime;
            store.Tokens[token] = (user.Id, expires);
            return Results.Ok(new { token, expires, plan = user.Plan });
        }));

        app.MapGet("/api/health", () => Results.Ok(new { ok = true, model = "stub" }));
        app.MapPost("/api/ask", (HttpRequest request, AskBody body) =>
        {
            lock (store)
            {
                if (!store.Tokens.TryGetValue(Bearer(request) ?? "", out var key) || key.Expires < DateTimeOffset.UtcNow
                    || !store.Users.TryGetValue(key.UserId, out var user))
                    return Results.Json(new { error = "unauthorized" }, statusCode: 401);
                if (body.ImageBase64?.Length > 8_000_000)
                    return Results.BadRequest(new { error = "image_too_large" });
                var limit = DailyTokens[user.Plan];
                if (store.UsedToday(user) >= limit)
                    return Results.Json(new { error = "limit" }, statusCode: 429);

                var history = body.History ?? [];
                var hasImage = !string.IsNullOrEmpty(body.ImageBase64);
                var answer = string.Join("\n",
                    $"# Режим «{body.Mode}»",
                    $"**Вопрос:** {(body.Question.Length > 0 ? body.Question : "без текста")}",
                    $"- Скриншот: {(hasImage ? "есть" : "нет")}",
                    $"- Сообщений в истории: {history.Length}",
                    "Это ответ заглушки сервера: ИИ здесь не подключён.");
                // Roughly what a model would count: the words in and out, and a picture costs more.
                var tokens = 200 + (body.Question.Length + history.Sum(m => m.Text.Length) + answer.Length) / 2 + (hasImage ? 1000 : 0);
                store.Usage[(user.Id, Store.Today)] = store.UsedToday(user) + tokens;
                return Results.Ok(new { answer, tokensLeft = Math.Max(0, limit - store.UsedToday(user)) });
            }
        });
        return app;
    }

    private static IResult? BadInput(string name, string email, string password) =>
        !System.Text.RegularExpressions.Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$") ? Results.BadRequest(new { error = "bad_email" })
        : password.Length is < 8 or > 128 ? Results.BadRequest(new { error = "bad_password" })
        : name.Trim().Length is 0 or > 60 ? Results.BadRequest(new { error = "bad_name" })
        : null;

    private static string NewKey() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    private static string? Bearer(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ") ? header["Bearer ".Length..] : null;
    }

    private sealed class Store
    {
        public long LastId;
        public readonly Dictionary<long, User> Users = new();
        public readonly Dictionary<string, long> Sessions = new();
        public readonly Dictionary<string, (long UserId, DateTimeOffset Expires)> Tokens = new();
        public readonly Dictionary<(long, string), int> Usage = new();

        // The server's day runs in UTC+3.
        public static string Today => DateTime.UtcNow.AddHours(3).ToString("yyyy-MM-dd");

        public int UsedToday(User user) => Usage.GetValueOrDefault((user.Id, Today));

        public string NewSession(User user)
        {
            var session = NewKey();
            Sessions[session] = user.Id;
            return session;
        }

        public object Describe(User user) => new
        {
            id = user.Id, email = user.Email, name = user.Name, plan = user.Plan, planEndsAt = (DateTimeOffset?)null,
            createdAt = user.CreatedAt, dailyTokens = DailyTokens[user.Plan], usedTokensToday = UsedToday(user),
        };

        /// <summary>Only a session the server knows gets through; any other gets 401.</summary>
        public IResult WithSession(HttpRequest request, Func<User, string, IResult> action)
        {
            lock (this)
            {
                var session = Bearer(request);
                return session is not null && Sessions.TryGetValue(session, out var id) && Users.TryGetValue(id, out var user)
                    ? action(user, session)
                    : Results.Json(new { error = "unauthorized" }, statusCode: 401);
            }
        }
    }

    // Every account is on the free plan: nothing the app sends can change that.
    private sealed class User(long id, string email, string name, string password, DateTimeOffset createdAt)
    {
        public long Id { get; } = id;
        public string Email { get; } = email;
        public string Name { get; set; } = name;
        public string Password { get; set; } = password;
        public DateTimeOffset CreatedAt { get; } = createdAt;
        public string Plan { get; } = "free";
    }

    private sealed record RegisterBody(string Name, string Email, string Password);
    private sealed record LoginBody(string Email, string Password);
    private sealed record NameBody(string Name);
    private sealed record PasswordBody(string Current, string Next);
    private sealed record DeleteBody(string Password);
    private sealed record HistoryItem(string Role, string Text);
    private sealed record AskBody(string Mode, string Question, string? ImageBase64, string? ImageMime, HistoryItem[]? History);
}
