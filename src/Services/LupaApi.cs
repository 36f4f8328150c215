/*
 * Talks to the Lupa account API over HTTP: sign-up, sign-in, logout, profile reads and edits,
 * password change, account deletion and fetching a gateway token. Every public method delegates to
 * SendAsync. SendAsync builds the URL from BaseUrl, serializes any body as JSON, attaches the
 * session as a Bearer header and deserializes the reply. Network failures and error statuses are
 * turned into AuthException or SessionExpiredException carrying a message meant for the user.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lupa.Services;

/// <summary>
/// Клиент к аккаунт-API Лупы.
///
/// Адрес берётся из адреса сервера: /app-api рядом с /api.
/// </summary>
public sealed class LupaApi
{
    public sealed record User(
        long Id,
        string Email,
        string Name,
        string Plan,
        DateTimeOffset? PlanEndsAt,
        DateTimeOffset CreatedAt,
        int DailyTokens = 0,
        int? UsedTokensToday = null);

    /// <summary>
    /// Session is the value the other calls take as their session argument and send as a Bearer
    /// header.
    /// </summary>
    public sealed record SignInResult(string Session, User User);

    public sealed record GatewayToken(string Token, DateTimeOffset Expires, string? Plan = null);

    private sealed record ErrorReply(string Error);

    /// <summary>
    /// One client is shared by all instances. Its 30-second timeout surfaces as
    /// TaskCanceledException, which SendAsync turns into the no-connection message.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Web defaults use camelCase property names and match them case-insensitively when reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// This is called on every request, so a changed server address applies without creating a new
    /// LupaApi.
    /// </summary>
    private readonly Func<string> serverUrl;

    public LupaApi(Func<string> serverUrl) => this.serverUrl = serverUrl;

    private string BaseUrl
    {
        get
        {
            var url = serverUrl().TrimEnd('/');

            // Only a trailing /api is cut: "srv/api/" becomes "srv" and then "srv/app-api", while
            // "srv" becomes "srv/app-api" directly.
            if (url.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                url = url[..^4];

            return url + "/app-api";
        }
    }

    /// <summary>
    /// Register and login send no session; the session comes back in SignInResult.
    /// </summary>
    public Task<SignInResult> RegisterAsync(string name, string email, string password) =>
        SendAsync<SignInResult>(HttpMethod.Post, "/auth/register", null, new { name, email, password });

    public Task<SignInResult> LoginAsync(string email, string password) =>
        SendAsync<SignInResult>(HttpMethod.Post, "/auth/login", null, new { email, password });

    /// <summary>
    /// Using object as the result type makes SendAsync skip the body and return null.
    /// </summary>
    public Task LogoutAsync(string session) =>
        SendAsync<object>(HttpMethod.Post, "/auth/logout", session);

    public Task<User> MeAsync(string session) =>
        SendAsync<User>(HttpMethod.Get, "/me", session);

    public Task<User> UpdateNameAsync(string session, string name) =>
        SendAsync<User>(HttpMethod.Patch, "/me", session, new { name });

    public Task ChangePasswordAsync(string session, string current, string next) =>
        SendAsync<object>(HttpMethod.Post, "/auth/password", session, new { current, next });

    public Task DeleteAccountAsync(string session, string password) =>
        SendAsync<object>(HttpMethod.Post, "/me/delete", session, new { password });

    /// <summary>
    /// По сессии аккаунта получает короткий ключ для гейта.
    /// </summary>
    public Task<GatewayToken> TokenAsync(string session) =>
        SendAsync<GatewayToken>(HttpMethod.Post, "/token", session);

    /// <summary>
    /// Returns default for a 204 response or when T is object. Any other success must deserialize
    /// to a non-null value.
    /// </summary>
    private async Task<T?> SendAsync<T>(
        HttpMethod method,
        string path,
        string? session,
        object? body = null)
    {
        using var message = new HttpRequestMessage(method, BaseUrl + path);

        if (body is not null)
            message.Content = JsonContent.Create(body, options: Json);

        if (session is not null)
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", session);

        HttpResponseMessage response;
        try
        {
            // Only network failures and timeouts become the no-connection error; other exceptions
            // pass through unchanged.
            response = await Http.SendAsync(message);
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TaskCanceledException)
        {
            // Нет связи: человеку важен не код ошибки, а что делать.
            throw new AuthException("Нет связи с сервером Лупы. Проверь интернет и попробуй ещё раз.");
        }

        using (response)
        {
            if (response.IsSuccessStatusCode)
            {
                if (response.StatusCode == HttpStatusCode.NoContent || typeof(T) == typeof(object))
                    return default;

                return await response.Content.ReadFromJsonAsync<T>(Json)
                       ?? throw new AuthException("Сервер ответил непонятно. Попробуй ещё раз.");
            }

            // Error bodies are optional. A body that cannot be read as JSON leaves code null, and
            // the status alone picks the message.
            string? code = null;
            try
            {
                var reply = await response.Content.ReadFromJsonAsync<ErrorReply>(Json);
                code = reply?.Error;
            }
            catch (JsonException)
            {
                // Ошибок без поля error тоже хватает — ниже ответим по статусу.
            }

            // A 401 means bad credentials only when code is wrong_credentials; otherwise it is
            // treated as an expired session, which callers can catch as SessionExpiredException. A
            // 400 is refined by code, and unmatched codes or statuses fall back to the
            // server-unavailable message.
            throw response.StatusCode switch
            {
                HttpStatusCode.Unauthorized => code == "wrong_credentials"
                    ? new AuthException("Неверная почта или пароль.")
                    : new SessionExpiredException(),
                HttpStatusCode.Forbidden => new AuthException("Текущий пароль указан неверно."),
                HttpStatusCode.Conflict => new AuthException(
                    "Аккаунт с этой почтой уже есть — войди с паролем."),
                HttpStatusCode.TooManyRequests => new AuthException(
                    "Слишком много попыток. Подожди минуту."),
                HttpStatusCode.BadRequest => code switch
                {
                    "bad_email" => new AuthException("Похоже, в почте опечатка. Пример: name@mail.example"),
                    "bad_password" => new AuthException("Пароль должен быть от 8 до 128 символов."),
                    "bad_name" => new AuthException("Имя — до 60 символов."),
                    _ => new AuthException("Сервер Лупы не отвечает. Попробуй через минуту.")
                },
                _ => new AuthException("Сервер Лупы не отвечает. Попробуй через минуту.")
            };
        }
    }
}
