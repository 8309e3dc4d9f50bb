using ConstructionManager;
using Microsoft.AspNetCore.Builder;
using ValneVik.Zeit.Services;
using Xunit;

namespace ValneVik.Zeit.Tests;

/// <summary>
/// Hosts the backend stand-in on 127.0.0.1 on a free port and points the app's ApiService at it
/// before the first one is made.
/// </summary>
public sealed class BackendFixture : IAsyncLifetime
{
    private readonly WebApplication _app = Backend.Create(["--urls", "http://127.0.0.1:0", "--Logging:LogLevel:Default=Warning"]);

    public async Task InitializeAsync()
    {
        await _app.StartAsync();
        Environment.SetEnvironmentVariable("VALNEVIK_API_URL", _app.Urls.First());
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Signs in as MainViewModel.LoginAsync does and joins ZeitService to the same ApiService.
    /// </summary>
    public static async Task<(ApiService Api, ZeitService Zeit, string UserId)> LoginAsync(string name)
    {
        var api = new ApiService();
        var (success, error) = await api.LoginAsync($"{name}@valnevik.test", $"{name}-pass");
        Assert.True(success, error);
        var zeit = new ZeitService(api);
        return (api, zeit, (await zeit.GetMeAsync()).Id!);
    }
}

[CollectionDefinition("backend")]
public class BackendCollection : ICollectionFixture<BackendFixture>;
