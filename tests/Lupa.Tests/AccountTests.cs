using System.Net;
using System.Net.Sockets;
using Lupa.Services;

namespace Lupa.Tests;

/// <summary>
/// The account jobs through AccountService and LupaApi, as the app joins them, against the stand-in.
/// One class, so that its tests take turns with session.json.
/// </summary>
public class AccountTests(StandIn server) : IClassFixture<StandIn>
{
    private const string Password = "password1";

    private AccountService NewService(string? serverUrl = null)
    {
        // With session.json gone, the new service can't pick up a session another service saved;
        // tests that check the kept session build AccountService directly instead.
        Storage.Delete("session.json");
        return new AccountService(() => serverUrl ?? server.ServerUrl);
    }

    private async Task<(AccountService Accounts, string Email)> RegisteredAsync(string? serverUrl = null)
    {
        var accounts = NewService(serverUrl);
        var email = $"student{Guid.NewGuid():N}@mail.example";
        await accounts.RegisterAsync("Маша Петрова", email, Password, Password);
        return (accounts, email);
    }

    /// <summary>
    /// Reads the session AccountService saved; SessionFile maps only Key, so the key has to be read
    /// before anything clears the file.
    /// </summary>
    private static string SessionKey() => Storage.Load<SessionFile>("session.json").Key!;

    /// <summary>
    /// ThrowsAnyAsync also accepts types derived from AuthException; only the message is compared.
    /// </summary>
    private static async Task<string> FailureAsync(Func<Task> action) =>
        (await Assert.ThrowsAnyAsync<AuthException>(action)).Message;

    [Fact]
    public async Task SignsIn()
    {
        var (_, email) = await RegisteredAsync();
        var accounts = NewService();

        await accounts.SignInWithPasswordAsync($"  {email.ToUpperInvariant()} ", Password);

        Assert.Equal(email, accounts.Current!.Email);
        // The test expects the first letters of the two words of "Маша Петрова".
        Assert.Equal("МП", accounts.Current.Initials);
        Assert.Equal("Неверная почта или пароль.", await FailureAsync(() => NewService().SignInWithPasswordAsync(email, "wrong-password")));
    }

    [Fact]
    public async Task Registers()
    {
        var (accounts, email) = await RegisteredAsync();

        Assert.Equal("Маша Петрова", accounts.Current!.Name);
        Assert.Equal("free", accounts.Current.PlanId);
        // The expected date is today's local date in dd.MM.yyyy.
        Assert.Equal($"С нами с {DateTime.Now:dd.MM.yyyy}", accounts.Current.Subtitle);
        // The session is kept: the next start is signed in.
        Assert.Equal(email, new AccountService(() => server.ServerUrl).Current?.Email);

        Assert.Equal("Аккаунт с этой почтой уже есть — войди с паролем.",
            await FailureAsync(() => NewService().RegisterAsync("Петя", email, Password, Password)));
        Assert.Equal("Пароль должен быть не короче 8 символов.",
            await FailureAsync(() => NewService().RegisterAsync("Петя", "petya@mail.example", "short", "short")));
        // RegisterBody carries one password, so the server never sees the confirmation and only
        // the client can catch this.
        Assert.Equal("Пароли не совпадают.",
            await FailureAsync(() => NewService().RegisterAsync("Петя", "petya@mail.example", Password, "password2")));
    }

    [Fact]
    public async Task ChangesTheName()
    {
        var (accounts, email) = await RegisteredAsync();

        await accounts.UpdateNameAsync("  Мария ");
        // A fresh sign-in reads the name back from the server rather than from the first service's
        // Current.
        var again = NewService();
        await again.SignInWithPasswordAsync(email, Password);

        Assert.Equal("Мария", again.Current!.Name);
        Assert.Equal("Имя не может быть пустым.", await FailureAsync(() => again.UpdateNameAsync("  ")));
    }

    [Fact]
    public async Task ChangesThePassword()
    {
        // other holds the registration session and accounts a second one, like two computers on
        // one account.
        var (other, email) = await RegisteredAsync();
        var accounts = NewService();
        await accounts.SignInWithPasswordAsync(email, Password);

        Assert.Equal("Текущий пароль указан неверно.",
            await FailureAsync(() => accounts.ChangePasswordAsync("wrong-password", "password2", "password2")));
        await accounts.ChangePasswordAsync(Password, "password2", "password2");

        await NewService().SignInWithPasswordAsync(email, "password2");
        // The other computer's session is over: it must sign in again.
        await other.RefreshAsync();
        Assert.Null(other.Current);
    }

    [Fact]
    public async Task DeletesTheAccountWithItsChats()
    {
        var (accounts, email) = await RegisteredAsync();
        var id = accounts.Current!.Id;
        // Touch saves the chat, so the account's chat file exists before the delete attempts.
        var chats = new ChatStore(id);
        chats.Touch(chats.Create("2 + 2", hasImage: false));
        var file = Path.Combine(Storage.Folder, ChatStore.FileFor(id));

        Assert.Equal("Текущий пароль указан неверно.", await FailureAsync(() => accounts.DeleteAccountAsync("wrong-password")));
        // A refused delete leaves both the local chats and the sign-in in place.
        Assert.True(File.Exists(file));
        Assert.NotNull(accounts.Current);

        await accounts.DeleteAccountAsync(Password);
        Assert.False(File.Exists(file));
        Assert.Null(accounts.Current);
        Assert.Equal("Неверная почта или пароль.", await FailureAsync(() => NewService().SignInWithPasswordAsync(email, Password)));
    }

    [Fact]
    public async Task SignsOut()
    {
        var (accounts, _) = await RegisteredAsync();
        // Taken before SignOut, since afterwards a new service finds no saved session.
        var key = SessionKey();

        accounts.SignOut();

        Assert.Null(accounts.Current);
        Assert.Null(new AccountService(() => server.ServerUrl).Current);
        // The logout request runs in the background.
        var api = new LupaApi(() => server.ServerUrl);
        // Polls up to 50 times, 100 ms apart (about five seconds), until /me answers 401 and
        // MeAsync throws SessionExpiredException.
        for (var i = 0; i < 50; i++)
        {
            try { await api.MeAsync(key); }
            catch (SessionExpiredException) { return; }
            await Task.Delay(100);
        }
        Assert.Fail("The server still knows the session.");
    }

    [Fact]
    public async Task ALostSessionSignsOut()
    {
        var (accounts, _) = await RegisteredAsync();
        // Ends the session on the server behind the service's back, so only RefreshAsync can find
        // out.
        await new LupaApi(() => server.ServerUrl).LogoutAsync(SessionKey());
        var expired = 0;
        accounts.SessionExpired += (_, _) => expired++;

        await accounts.RefreshAsync();

        // The event must fire exactly once for one lost session.
        Assert.Equal(1, expired);
        Assert.Null(accounts.Current);
        Assert.Equal("Сначала войди в аккаунт.", await FailureAsync(() => accounts.GetGatewayTokenAsync()));
    }

    [Fact]
    public async Task ReusesTheGatewayKeyUntilFiveMinutesBeforeItExpires()
    {
        var (accounts, _) = await RegisteredAsync();
        var token = await accounts.GetGatewayTokenAsync();

        // A second call inside the key's life must give the cached key; force asks the server,
        // whose keys are 24 random bytes, so it differs.
        Assert.Equal(token, await accounts.GetGatewayTokenAsync());
        Assert.NotEqual(token, await accounts.GetGatewayTokenAsync(force: true));

        // Keys that live four minutes are always inside the margin.
        var (shortLived, _) = await RegisteredAsync(await server.StartAsync("--TokenMinutes=4"));
        var first = await shortLived.GetGatewayTokenAsync();
        Assert.NotEqual(first, await shortLived.GetGatewayTokenAsync());
    }

    [Fact]
    public async Task CountsTheDaysTokens()
    {
        var (accounts, _) = await RegisteredAsync();
        // A new free account has used nothing of its 6000, so 100% is left.
        Assert.Equal(6000, accounts.TokensLeft);
        Assert.Equal(100, accounts.PercentLeft);

        // 20 left means 6000 − 20 = 5980 used.
        accounts.SyncTokensLeft(20);
        Assert.Equal(5980, accounts.Current!.UsedToday);
        Assert.Equal(20, accounts.TokensLeft);
        // 0.3% rounds to 0, and any remainder shows at least 1%.
        Assert.Equal(1, accounts.PercentLeft);

        accounts.SyncTokensLeft(0);
        Assert.Equal(0, accounts.PercentLeft);

        // Usage counted on another day is over.
        accounts.Current.UsageDate = "2000-01-01";
        // With a past UsageDate the 5980 used no longer count, so the full 6000 is left.
        Assert.Equal(6000, accounts.TokensLeft);

        // 9000 is more than the limit: the used count is expected to stop at 0, not go to 6000 −
        // 9000 = −3000.
        accounts.SyncTokensLeft(9000);
        Assert.Equal(0, accounts.Current.UsedToday);
    }

    [Fact]
    public async Task AdoptsTheOldHistoryWithoutOverwriting()
    {
        var (accounts, email) = await RegisteredAsync();
        var id = accounts.Current!.Id;
        accounts.SignOut();
        // An old local account with the same email in upper case, whose id is old-7, with chats
        // under both ids.
        Storage.Save("accounts.json", new[] { new { Id = "old-7", Email = email.ToUpperInvariant() } });
        Storage.Save(ChatStore.FileFor("old-7"), new[] { new Conversation { Title = "Старый чат" } });
        Storage.Save(ChatStore.FileFor(id), new[] { new Conversation { Title = "Новый чат" } });
        Assert.True(AccountService.HadLocalAccounts);

        // The account already has chats of its own, so the old ones must not be written over them.
        await NewService().SignInWithPasswordAsync(email, Password);
        Assert.Equal("Новый чат", Assert.Single(new ChatStore(id).Items).Title);

        Storage.Delete(ChatStore.FileFor(id));
        // With the account's own file gone, sign-in moves the old chats over and leaves old-7
        // empty.
        await NewService().SignInWithPasswordAsync(email, Password);
        Assert.Equal("Старый чат", Assert.Single(new ChatStore(id).Items).Title);
        Assert.Empty(new ChatStore("old-7").Items);
        // Removed so HadLocalAccounts doesn't carry over into other tests.
        Storage.Delete("accounts.json");
    }

    [Fact]
    public async Task ChecksTheServer()
    {
        Assert.True(await GatewayAnswerService.IsServerReadyAsync(server.ServerUrl));

        // Port 0 lets the system pick a free port; stopping the listener leaves nothing on it, and
        // the check must answer false rather than throw.
        var closed = new TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        Assert.False(await GatewayAnswerService.IsServerReadyAsync($"http://127.0.0.1:{port}/api"));
    }

    private sealed class SessionFile
    {
        public string? Key { get; set; }
    }
}
