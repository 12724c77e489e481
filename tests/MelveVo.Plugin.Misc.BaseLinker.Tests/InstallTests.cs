/*
 * Integration tests for the plugin's install lifecycle on the test host's SQLite database. The
 * install check reads sqlite_master for tables and unique indexes, then checks settings, the
 * scheduled task, widget registration and locale resources through nopCommerce services. The first
 * test goes from install through uninstall, a restart and a fresh install. The second stores an
 * older installed version and confirms that a restart runs the update. Each second host reuses the
 * first host's Directory, so the database and plugins.json carry over, and the first host is
 * stopped before the second one starts.
 */
using MelveVo.Plugin.Misc.BaseLinker.Data;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Cms;
using Nop.Data;
using Nop.Data.Mapping;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.ScheduleTasks;
using LinqToDB.Data;

namespace MelveVo.Plugin.Misc.BaseLinker.Tests;

public class InstallTests
{
    /// <summary>
    /// Runs the raw SQL synchronously on the data connection and wraps the list in a completed task
    /// so it fits inside the async RunAsync lambdas.
    /// </summary>
    private static Task<List<string>> QueryAsync(IServiceProvider services, string sql) =>
        Task.FromResult(services.GetRequiredService<NopDataConnection>().Query<string>(sql).ToList());

    [Fact]
    public async Task Install_creates_tables_settings_task_widget_and_resources_and_the_plugin_list_uninstalls_and_installs_it()
    {
        static Task AssertInstalledAsync(TestHost host) => host.RunAsync(async services =>
        {
            var tables = await QueryAsync(services, "SELECT name FROM sqlite_master WHERE type = 'table'");
            // Table names come from NameCompatibilityManager, so the check follows any name
            // mapping. Subset allows other tables to exist alongside these.
            Assert.Subset(tables.ToHashSet(), new[] { typeof(BaseLinkerOrderLink), typeof(BaseLinkerQueueItem), typeof(BaseLinkerLog), typeof(BaseLinkerMethod) }
                .Select(NameCompatibilityManager.GetTableName).ToHashSet());
            // SQLite keeps the CREATE statement text in the sql column and leaves it null for
            // automatic indexes, so this LIKE filter keeps only explicitly declared unique
            // indexes.
            var uniqueIndexes = await QueryAsync(services, "SELECT name FROM sqlite_master WHERE type = 'index' AND sql LIKE 'CREATE UNIQUE%'");
            Assert.Contains("IX_ZENDATRA_BL_Order_OrderId", uniqueIndexes);
            Assert.Contains("IX_ZENDATRA_BL_Method_KindId_MethodKey", uniqueIndexes);

            // These values are the defaults the install is expected to save.
            var settings = await services.GetRequiredService<ISettingService>().LoadSettingAsync<BaseLinkerSettings>();
            Assert.True(settings.Enabled);
            Assert.Equal(8, settings.MaxPushAttempts);
            Assert.Equal(IntegrationLogMode.All, settings.LogMode);
            var task = await services.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(BaseLinkerDefaults.TaskType);
            Assert.Equal(BaseLinkerDefaults.TaskSeconds, task.Seconds);
            Assert.Contains(PluginLog.SystemName, (await services.GetRequiredService<ISettingService>().LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);
            // GetResourceAsync falls back to returning the key when no resource exists, so a
            // result different from the key shows the resource was added. The uninstall check
            // tests the reverse.
            Assert.NotEqual("Plugins.MelveVo.Plugin.Misc.BaseLinker.ConfigurationSaved",
                await services.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.MelveVo.Plugin.Misc.BaseLinker.ConfigurationSaved"));
        });

        static Task AssertUninstalledAsync(TestHost host) => host.RunAsync(async services =>
        {
            Assert.Null(await services.GetRequiredService<IScheduleTaskService>().GetTaskByTypeAsync(BaseLinkerDefaults.TaskType));
            Assert.DoesNotContain(PluginLog.SystemName, (await services.GetRequiredService<ISettingService>().LoadSettingAsync<WidgetSettings>()).ActiveWidgetSystemNames);
            // Checks that the setting row was deleted, not merely reset to its default.
            Assert.False(await services.GetRequiredService<ISettingService>().SettingExistsAsync(new BaseLinkerSettings(), s => s.Enabled));
            Assert.Equal("Plugins.MelveVo.Plugin.Misc.BaseLinker.ConfigurationSaved",
                await services.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.MelveVo.Plugin.Misc.BaseLinker.ConfigurationSaved"));
            var tables = await QueryAsync(services, "SELECT name FROM sqlite_master WHERE type = 'table'");
            // Of the plugin's tables, only the log table is checked as dropped.
            Assert.DoesNotContain(NameCompatibilityManager.GetTableName(typeof(BaseLinkerLog)), tables);
        });

        var first = await TestHost.StartAsync();
        await AssertInstalledAsync(first);
        // The admin plugin list shows the installed state as a Yes or No cell.
        Assert.Contains("<td>Yes</td>", await first.Client.GetStringAsync("/Admin/Plugin/List"));

        await first.Client.PostAsync("/Admin/Plugin/Uninstall", null);
        await AssertUninstalledAsync(first);
        // Stopped so the second host can open the same directory.
        await first.StopAsync();

        // a later start leaves the uninstalled plugin alone, until Install is pressed
        await using var second = await TestHost.StartAsync(directory: first.Directory);
        await AssertUninstalledAsync(second);
        Assert.Contains("<td>No</td>", await second.Client.GetStringAsync("/Admin/Plugin/List"));

        await second.Client.PostAsync("/Admin/Plugin/Install", null);
        await AssertInstalledAsync(second);
        Assert.Contains("<td>Yes</td>", await second.Client.GetStringAsync("/Admin/Plugin/List"));
    }

    [Fact]
    public async Task A_start_with_a_newer_plugin_version_runs_the_update()
    {
        var first = await TestHost.StartAsync();
        await first.RunAsync(async services =>
        {
            var settingService = services.GetRequiredService<ISettingService>();
            var settings = await settingService.LoadSettingAsync<BaseLinkerSettings>();
            // The settings Version and the plugins.json entry are both rewritten, so the next
            // start sees an installed version older than the plugin. One resource is also deleted,
            // and the update must add it back.
            settings.Version = 50;
            await settingService.SaveSettingAsync(settings);
            await services.GetRequiredService<ILocalizationService>().DeleteLocaleResourcesAsync("Plugins.MelveVo.Plugin.Misc.BaseLinker.ConfigurationSaved");
        });
        await first.StopAsync();
        // Overwrites the whole plugins.json with a single entry for this plugin.
        File.WriteAllText(Path.Combine(first.Directory, "plugins.json"), $"{{\"{PluginLog.SystemName}\":\"0.50\"}}");

        await using var second = await TestHost.StartAsync(directory: first.Directory);

        await second.RunAsync(async services =>
        {
            // The update must raise the stored Version and restore the deleted resource.
            Assert.Equal(100, (await services.GetRequiredService<ISettingService>().LoadSettingAsync<BaseLinkerSettings>()).Version);
            Assert.NotEqual("Plugins.MelveVo.Plugin.Misc.BaseLinker.ConfigurationSaved",
                await services.GetRequiredService<ILocalizationService>().GetResourceAsync("Plugins.MelveVo.Plugin.Misc.BaseLinker.ConfigurationSaved"));
        });
    }

    [Fact]
    public async Task Connector_route_answers_a_post_without_password_with_the_no_password_error()
    {
        await using var host = await TestHost.StartAsync();

        // The host is not licensed here, yet the reply is the no-password error. The gate
        // therefore checks the password before the licence, which matches the licence test that
        // only sees licence-expired once the correct password is sent.
        foreach (var path in new[] { "/" + BaseLinkerDefaults.ConnectorPath, "/" + BaseLinkerDefaults.ConnectorPhpPath })
        {
            var response = await host.Client.PostAsync(path, new FormUrlEncodedContent(new Dictionary<string, string> { ["action"] = "FileVersion" }));
            var json = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(BaseLinkerDefaults.ErrorNoPassword, (string)json["error_code"]);
        }
    }
}
