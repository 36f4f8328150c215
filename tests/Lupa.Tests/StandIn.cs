using Microsoft.AspNetCore.Builder;

namespace Lupa.Tests;

/// <summary>
/// The server's stand-in (stubs/LupaServer), started in the test process on a free loopback port.
/// </summary>
public sealed class StandIn : IAsyncLifetime
{
    private readonly List<WebApplication> _servers = [];

    /// <summary>The address the app keeps in ServerUrl.</summary>
    public string ServerUrl { get; private set; } = "";

    public async Task InitializeAsync() => ServerUrl = await StartAsync();

    /// <summary>Another stand-in, for a test that needs its own settings.</summary>
    public async Task<string> StartAsync(params string[] args)
    {
        var server = LupaServer.Program.Create(["--urls", "http://127.0.0.1:0", .. args]);
        await server.StartAsync();
        _servers.Add(server);
        return server.Urls.First() + "/api";
    }

    public async Task DisposeAsync()
    {
        foreach (var server in _servers)
            await server.DisposeAsync();
    }
}
