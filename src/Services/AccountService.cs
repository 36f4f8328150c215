using System.IO;
using System.Text.Json.Serialization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using Lupa.Models;

namespace Lupa.Services;

// No internet or a session that has stopped working.
public class AuthException(string message) : Exception(message);

/// <summary>
/// Holds the signed-in session and saves it to session.json; every save raises Changed, and a lost
/// session also raises SessionExpired.
/// </summary>
public sealed class AccountService
{
    private const string SessionFile = "session.json";
    // The old account database: kept readable, for one thing only —
    // so that whoever used it before does not lose his history.
    private const string LegacyAccountsFile = "accounts.json";
    private const int MinPasswordLength = 8;

    // The key is reissued earlier than its real expiration date.
    private static readonly TimeSpan TokenMargin = TimeSpan.FromMinutes(5);

    private static readonly Regex EmailPattern = new(@"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    private readonly LupaApi _api;
    private Session _session;
    private LupaApi.GatewayToken? _token;

    public Account? Current => _session.Account;

    public event EventHandler? Changed;
    public event EventHandler? SessionExpired;

    public AccountService(Func<string> serverUrl)
    {
        _api = new LupaApi(serverUrl);
        _session = Storage.Load<Session>(SessionFile);
        // A stored session without a key is discarded whole, along with any account it holds, so
        // the app starts signed out.
        if (_session.Key is null)
            _session = new Session();
    }

    /// <summary>
    /// Stays true only while the old accounts file exists.
    /// </summary>
    public static bool HadLocalAccounts => File.Exists(Path.Combine(Storage.Folder, LegacyAccountsFile));

    public async Task SignInWithPasswordAsync(string email, string password)
    {
        email = NormalizeEmail(email);
        if (password.Length == 0)
            throw new AuthException("Введи пароль.");
        SignIn(await _api.LoginAsync(email, password));
    }

    public async Task RegisterAsync(string name, string email, string password, string repeat)
    {
        name = name.Trim();
        email = NormalizeEmail(email);
        if (name.Length == 0)
            throw new AuthException("Напиши, как тебя зовут.");
        CheckNewPassword(password, repeat);
        SignIn(await _api.RegisterAsync(name, email, password));
    }

    public void SignOut()
    {
        var key = _session.Key;
        if (key is not null)
            _ = _api.LogoutAsync(key).ContinueWith(_ => { });
        ClearSession();
    }

    // Whether the account still exists and how much of the limit is left — in one request.
    public async Task RefreshAsync()
    {
        var key = _session.Key;
        if (key is null)
            return;
        try
        {
            // This does not go through Call, so it catches the expired session itself. A network
            // AuthException is swallowed here but not in Call.
            Apply(await _api.MeAsync(key));
        }
        catch (SessionExpiredException)
        {
            // The session is no longer valid: we sign out.
            Expire();
        }
        catch (AuthException)
        {
            // There is no internet. The last seen figures remain on the screen.
        }
    }

    public async Task UpdateNameAsync(string name)
    {
        name = name.Trim();
        if (name.Length == 0)
            throw new AuthException("Имя не может быть пустым.");
        Apply(await Call(key => _api.UpdateNameAsync(key, name)));
    }

    public async Task ChangePasswordAsync(string current, string next, string repeat)
    {
        if (current.Length == 0)
            throw new AuthException("Введи текущий пароль.");
        CheckNewPassword(next, repeat);
        await Call(key => _api.ChangePasswordAsync(key, current, next));
    }

    // After deleting the account, the chat history on the device is deleted as well:
    // whoever deleted the account must not leave an extra copy on his device.
    public async Task DeleteAccountAsync(string password)
    {
        if (password.Length == 0)
            throw new AuthException("Введи пароль, чтобы подтвердить удаление.");
        var account = RequireCurrent();
        // The server deletion runs first. If it throws, the local chats and the session stay
        // untouched. The account is read earlier because ClearSession makes Current null.
        await Call(key => _api.DeleteAccountAsync(key, password));
        Storage.Delete(ChatStore.FileFor(account.Id));
        ClearSession();
    }

    // Without an account there is neither mode nor limit.
    public async Task<string> GetGatewayTokenAsync(bool force = false)
    {
        // Serialises callers, so two concurrent requests cannot both fetch a new key.
        await _tokenLock.WaitAsync();
        try
        {
            // With the margin, a key expiring at 12:00 is reused only until 11:55.
            if (!force && _token is { } cached
                && cached.Expires - TokenMargin > DateTimeOffset.UtcNow)
                return cached.Token;
            // Kept in a local too: a refresh that ends the session clears _token.
            var token = _token = await Call(key => _api.TokenAsync(key));

            // The key carries the current plan; if it differs from the account's, refresh the account.
            var plan = token.Plan;
            if (plan is not null && Current is { } account && account.PlanId != plan)
                await RefreshAsync();
            return token.Token;
        }
        finally
        {
            _tokenLock.Release();
        }
    }

    private readonly SemaphoreSlim _tokenLock = new(1, 1);

    public int TokensLeft
    {
        get
        {
            var account = Current;
            if (account is null)
                return 0;
            // Usage recorded on another day counts as zero, so the limit renews when the date
            // changes, even before the server is asked.
            var used = account.UsageDate == Today ? account.UsedToday : 0;
            // Clamped at 0, for example when the used amount is above a smaller plan's limit.
            return Math.Max(0, account.CurrentPlan.DailyTokens - used);
        }
    }

    public int PercentLeft
    {
        get
        {
            var limit = Current?.CurrentPlan.DailyTokens ?? 0;
            var left = TokensLeft;
            // Limit 10000 and 40 left gives 0.4, which rounds to 0 and is raised to 1. Any
            // remainder shows at least 1%; only 0 left shows 0%.
            return left > 0 && limit > 0 ? Math.Max(1, (int)Math.Round(100.0 * left / limit)) : 0;
        }
    }

    // The server reported what is left: spent = limit − left.
    public void SyncTokensLeft(int tokensLeft)
    {
        var account = RequireCurrent();
        account.UsageDate = Today;
        // Limit 20000 and 5000 left records 15000 used. A remainder above the limit records 0.
        account.UsedToday = Math.Max(0, account.CurrentPlan.DailyTokens - tokensLeft);
        Commit();
    }

    // The server counts a day in UTC+3. Only for information — does not gate anything.
    public static TimeSpan UntilReset
    {
        get
        {
            // A fixed +3 hours with no daylight saving. At 21:30 UTC it is 00:30 there, so the
            // reset is 23:30 away.
            var now = DateTime.UtcNow.AddHours(3);
            return now.Date.AddDays(1) - now;
        }
    }

    /// <summary>
    /// Uses the same offset as UntilReset, so UsageDate changes exactly at the reset.
    /// </summary>
    private static string Today => DateTime.UtcNow.AddHours(3).ToString("yyyy-MM-dd");

    private async Task<T> Call<T>(Func<string, Task<T>> request)
    {
        var key = _session.Key ?? throw new AuthException("Сначала войди в аккаунт.");
        try
        {
            return await request(key);
        }
        catch (SessionExpiredException)
        {
            // The key has stopped working: we sign out.
            Expire();
            // Rethrown after signing out, so the caller still sees the failure.
            throw;
        }
    }

    private Task Call(Func<string, Task> request) =>
        Call<bool>(async key => { await request(key); return true; });

    private void SignIn(LupaApi.SignInResult result)
    {
        // A fresh Session drops the previous account, so Apply builds a new one. Dropping the key
        // stops the old account's key from being reused.
        _session = new Session { Key = result.Session };
        _token = null;
        Apply(result.User);
        // Runs after Apply has saved the session, so a failed file move leaves the user signed in.
        AdoptLegacyHistory(result.User);
    }

    private void Apply(LupaApi.User user)
    {
        // Reuses the existing object, so the usage figures survive when the server omits them.
        var account = _session.Account ?? new Account();
        account.Id = user.Id.ToString();
        account.Email = user.Email;
        account.Name = user.Name.Length > 0 ? user.Name : NameFromEmail(user.Email);
        account.PlanId = user.Plan;
        account.PlanEndsAt = user.PlanEndsAt?.UtcDateTime;
        account.CreatedAt = user.CreatedAt.UtcDateTime;
        if (user.UsedTokensToday is { } used)
        {
            account.UsageDate = Today;
            account.UsedToday = used;
        }
        _session.Account = account;
        Commit();
    }

    // The chat history used to be stored on the device under the old local id.
    // We move it to the server account — where it now lives.
    private static void AdoptLegacyHistory(LupaApi.User user)
    {
        var old = Storage.Load<List<LegacyAccount>>(LegacyAccountsFile)
            .FirstOrDefault(a => string.Equals(a.Email, user.Email, StringComparison.OrdinalIgnoreCase));
        if (old?.Id is null)
            return;
        var from = Path.Combine(Storage.Folder, ChatStore.FileFor(old.Id));
        var to = Path.Combine(Storage.Folder, ChatStore.FileFor(user.Id.ToString()));
        // Never overwrites history that the server account already has. Because this is a move,
        // only the first matching sign-in migrates.
        if (File.Exists(from) && !File.Exists(to))
            File.Move(from, to);
    }

    private void Expire()
    {
        ClearSession();
        // Changed fires before SessionExpired.
        SessionExpired?.Invoke(this, EventArgs.Empty);
    }

    private void ClearSession()
    {
        _session = new Session();
        _token = null;
        Storage.Save(SessionFile, _session);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private void Commit()
    {
        Storage.Save(SessionFile, _session);
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private Account RequireCurrent() => Current ?? throw new AuthException("Сначала войди в аккаунт.");

    private static string NormalizeEmail(string email)
    {
        // Trimmed and lowercased before the check. The pattern requires one "@", no whitespace,
        // and a dot after the "@".
        email = email.Trim().ToLowerInvariant();
        if (!EmailPattern.IsMatch(email))
            throw new AuthException("Похоже, в почте опечатка. Пример: student@mail.example");
        return email;
    }

    private static string NameFromEmail(string email)
    {
        var part = email.Split('@')[0];
        return part.Length > 0 ? char.ToUpper(part[0]) + part[1..] : "Ученик";
    }

    private static void CheckNewPassword(string password, string repeat)
    {
        // The length is counted in UTF-16 chars.
        if (password.Length < MinPasswordLength)
            throw new AuthException($"Пароль должен быть не короче {MinPasswordLength} символов.");
        if (password != repeat)
            throw new AuthException("Пароли не совпадают.");
    }

    /// <summary>
    /// The shape saved to session.json.
    /// </summary>
    private sealed class Session
    {
        public string? Key { get; set; }
        public Account? Account { get; set; }
    }

    private sealed class LegacyAccount
    {
        public string? Id { get; set; }
        public string? Email { get; set; }
    }
}
