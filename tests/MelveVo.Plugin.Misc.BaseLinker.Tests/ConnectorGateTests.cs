/*
 * Tests the connector's entry gate over HTTP against a started test host. Each test stores
 * settings with a known communication password, posts form fields to a connector path and reads
 * the JSON reply's error_code or platform field. The checks cover a missing or wrong password, the
 * failed-attempt block, the plugin being disabled, a missing licence, and the logging of a failed
 * write. Tests that depend on the failure count clear it before they send requests.
 */
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using MelveVo.Plugin.Misc.BaseLinker.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BaseLinker.Tests;

public class ConnectorGateTests
{
    /// <summary>
    /// Posts the fields as an application/x-www-form-urlencoded body and parses the reply as JSON
    /// whatever the status code. A reply that is not JSON therefore fails as a parse exception
    /// rather than as an assertion.
    /// </summary>
    private static async Task<JObject> PostAsync(TestHost host, string path, params (string Key, string Value)[] fields)
    {
        var response = await host.Client.PostAsync(path, new FormUrlEncodedContent(fields.Select(field => KeyValuePair.Create(field.Key, field.Value))));
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The password is set before the caller's change runs, so every test's correct password is
    /// "secret" unless its change overrides it. An empty change saves only that password on top of
    /// the host's current settings.
    /// </summary>
    private static Task SetAsync(TestHost host, Action<BaseLinkerSettings> change) =>
        host.ChangeSettingsAsync<BaseLinkerSettings>(settings => { settings.CommunicationPassword = "secret"; change(settings); });

    // the test server gives no client address: every call counts against the same (empty) IP
    private static Task ResetFailuresAsync(TestHost host) =>
        host.RunAsync(services => { services.GetRequiredService<IBaseLinkerConnectorService>().ResetFailures(string.Empty); return Task.CompletedTask; });

    [Fact]
    public async Task Gate_answers_by_password_and_runs_the_action_on_both_paths()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await SetAsync(host, _ => { });
        await ResetFailuresAsync(host);

        // The plain connector path and the PHP-style path must give the same three answers in
        // turn: no bl_pass, a wrong bl_pass, then the correct one. The wrong-password calls count
        // as failures for the shared address.
        foreach (var path in new[] { "/" + BaseLinkerDefaults.ConnectorPath, "/" + BaseLinkerDefaults.ConnectorPhpPath })
        {
            Assert.Equal(BaseLinkerDefaults.ErrorNoPassword, (string)(await PostAsync(host, path, ("action", "FileVersion")))["error_code"]);
            Assert.Equal(BaseLinkerDefaults.ErrorIncorrectPassword, (string)(await PostAsync(host, path, ("bl_pass", "wrong"), ("action", "FileVersion")))["error_code"]);
            // A successful FileVersion reply carries the platform field instead of an error_code.
            var ok = await PostAsync(host, path, ("bl_pass", "secret"), ("action", "FileVersion"));
            Assert.Equal(BaseLinkerDefaults.ConnectorPlatform, (string)ok["platform"]);
        }
    }

    [Fact]
    public async Task Gate_blocks_the_address_after_max_failed_attempts_even_with_the_right_password()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await SetAsync(host, _ => { });
        await ResetFailuresAsync(host);
        try
        {
            // One failure short of the limit still lets the correct password through, so the block
            // does not start one attempt early.
            for (var i = 1; i < BaseLinkerDefaults.MaxFailedAttempts; i++)
                await PostAsync(host, "/baselinker.php", ("bl_pass", "wrong"), ("action", "FileVersion"));
            Assert.Equal("nopCommerce", (string)(await PostAsync(host, "/baselinker.php", ("bl_pass", "secret"), ("action", "FileVersion")))["platform"]);

            // MaxFailedAttempts further failures reach the limit whether or not the success above
            // reset the count. The next request is then refused even with the correct password.
            for (var i = 0; i < BaseLinkerDefaults.MaxFailedAttempts; i++)
                await PostAsync(host, "/baselinker.php", ("bl_pass", "wrong"), ("action", "FileVersion"));
            var blocked = await PostAsync(host, "/baselinker.php", ("bl_pass", "secret"), ("action", "FileVersion"));
            Assert.Equal(BaseLinkerDefaults.ErrorTooManyAttempts, (string)blocked["error_code"]);
        }
        finally
        {
            // Runs even when an assertion throws, so the failure count is cleared on every exit
            // path.
            await ResetFailuresAsync(host);
        }
    }

    [Fact]
    public async Task Gate_refuses_when_the_plugin_is_disabled()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await SetAsync(host, settings => settings.Enabled = false);

        // The correct password is sent, so the disabled error must take precedence over a
        // successful password check.
        Assert.Equal(BaseLinkerDefaults.ErrorPluginDisabled, (string)(await PostAsync(host, "/baselinker.php", ("bl_pass", "secret"), ("action", "FileVersion")))["error_code"]);
    }

    [Fact]
    public async Task Gate_refuses_without_a_licence()
    {
        // Started without licensed: true.
        await using var host = await TestHost.StartAsync();
        await SetAsync(host, _ => { });

        // The plugin's own route is gated as well. The missing platform field shows that the
        // action never ran.
        var json = await PostAsync(host, "/Plugins/BaseLinker/Connector", ("bl_pass", "secret"), ("action", "FileVersion"));
        Assert.Equal(BaseLinkerDefaults.ErrorLicenseExpired, (string)json["error_code"]);
        Assert.Null(json["platform"]);
    }

    [Fact]
    public async Task Failed_write_is_logged_as_an_error_row()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await SetAsync(host, _ => { });

        // Asks to mark order 999 as paid; the expected order-not-found error means the host holds
        // no such order.
        var json = await PostAsync(host, "/baselinker.php", ("bl_pass", "secret"), ("action", "OrderUpdate"), ("orders_ids", "999"), ("update_type", "paid"), ("update_value", "1"));
        Assert.Equal(BaseLinkerDefaults.ErrorOrderNotFound, (string)json["error_code"]);

        // FirstOrDefaultAsync yields null when no row matches, so a missing log row fails on the
        // next line with a null reference rather than a clear assertion.
        var log = await host.RunAsync(services => services.GetRequiredService<IRepository<BaseLinkerLog>>().Table.FirstOrDefaultAsync(row => row.ActionName == "OrderUpdate"));
        Assert.Equal(BaseLinkerLogType.OrderUpdate, log.LogType);
        Assert.Equal(BaseLinkerLogLevel.Error, log.LogLevel);
        // The details keep request data such as the order id but must leave out the password
        // value.
        Assert.Contains("999", log.Details);
        Assert.DoesNotContain("secret", log.Details);
    }
}
