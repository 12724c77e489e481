using MelveVo.Plugin.Misc.BaseLinker;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Web;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MelveVo.Plugin.Misc.BaseLinker.Tests;

/// <summary>The stand-in host as the tests' composition: its own SQLite file, an in-memory server, no task runner.</summary>
public sealed class TestHost : IAsyncDisposable
{
    private readonly string _directory;

    private TestHost(WebApplication app, string directory)
    {
        App = app;
        _directory = directory;
        Client = app.GetTestClient();
    }

    public WebApplication App { get; }

    public HttpClient Client { get; }

    /// <param name="licensed">Begins behind the licence check: the licence class answers Registered in this composition only.</param>
    /// <param name="directory">The folder of the SQLite file; a new one by default.</param>
    public static async Task<TestHost> StartAsync(bool licensed = false, Action<WebApplicationBuilder> configure = null, string directory = null)
    {
        directory ??= Path.Combine(Path.GetTempPath(), "baselinker-tests", Guid.NewGuid().ToString("N"));
        var app = NopHost.CreateApp([], builder =>
        {
            builder.WebHost.UseTestServer();
            builder.Configuration["Data:ConnectionString"] = $"Data Source={Path.Combine(directory, "nop.sqlite")};Default Timeout=30;Pooling=False";
            builder.Configuration["Store:Url"] = "http://localhost/";
            builder.Services.RemoveAll<IHostedService>();
            // the shop's own URLs (the self-test's call of the connector) reach the in-memory server
            builder.Services.ConfigureHttpClientDefaults(client => client.ConfigurePrimaryHttpMessageHandler(services => ((TestServer)services.GetRequiredService<IServer>()).CreateHandler()));
            if (licensed)
                builder.Services.AddScoped<TestDataPlugin, LicensedTestDataPlugin>();
            configure?.Invoke(builder);
        });
        await app.StartAsync();
        return new TestHost(app, directory);
    }

    public async Task<T> RunAsync<T>(Func<IServiceProvider, Task<T>> action)
    {
        using var scope = App.Services.CreateScope();
        return await action(scope.ServiceProvider);
    }

    public Task RunAsync(Func<IServiceProvider, Task> action) => RunAsync<object>(async services => { await action(services); return null; });

    /// <summary>Loads the settings saved for all stores, changes and saves them.</summary>
    public Task ChangeSettingsAsync<T>(Action<T> change) where T : ISettings, new() => RunAsync(async services =>
    {
        var settingService = services.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<T>();
        change(settings);
        await settingService.SaveSettingAsync(settings);
    });

    public static async Task<T> InsertAsync<T>(IServiceProvider services, T entity) where T : BaseEntity
    {
        await services.GetRequiredService<IRepository<T>>().InsertAsync(entity);
        return entity;
    }

    public string Directory => _directory;

    /// <summary>Stops the host and keeps its SQLite file, for a second start on it.</summary>
    public async Task StopAsync() => await App.DisposeAsync();

    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        SqliteConnection.ClearAllPools();
        System.IO.Directory.Delete(_directory, true);
    }
}

public class LicensedTestDataPlugin(IHttpClientFactory httpClientFactory, ISettingService settingService, IStaticCacheManager staticCacheManager, Nop.Core.IStoreContext storeContext)
    : TestDataPlugin(httpClientFactory, settingService, staticCacheManager, storeContext)
{
    public override Task<LicenseStatus> GetLicenseStatusAsync() => Task.FromResult(LicenseStatus.Registered);

    public override Task<string> GetMessageAboutLicenceAsync() => Task.FromResult(string.Empty);
}
