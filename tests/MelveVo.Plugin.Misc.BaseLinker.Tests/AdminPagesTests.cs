/*
 * Runs the plugin's admin pages end to end: each test starts its own TestHost, seeds settings or
 * rows through scoped services, sends real HTTP requests through host.Client and checks the
 * returned HTML, then reads settings, cache or tables back through host.RunAsync. Form builds
 * url-encoded bodies, PostFormAsync replays a rendered configuration form with chosen fields
 * replaced, and FollowAsync opens the page a post redirects to so the notice left there can be
 * asserted. The button name posted with a form (save, testapi, reloadlists) picks the controller
 * action, and the store scope set through ChangeStoreScopeConfiguration decides which store a save
 * writes to.
 */
using System.Net;
using System.Text.RegularExpressions;
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using MelveVo.Plugin.Misc.BaseLinker.Infrastructure.Cache;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Events;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Web.Areas.Admin.Models.Common;
using Nop.Web.OutsideServers;

namespace MelveVo.Plugin.Misc.BaseLinker.Tests;

public class AdminPagesTests
{
    /// <summary>
    /// The token the tests seed as valid: the connection test passes with it and fails with
    /// "wrong-token", and its hash is part of the key of the cached lists.
    /// </summary>
    private const string Token = "standin-baselinker-token";
    private const string Settings = "/Admin/BaseLinkerSettings/";
    /// <summary>
    /// Every configuration form is posted to this path, whatever action the rendered form names.
    /// </summary>
    private const string ConfigureUrl = "/Plugins/ZENDATRA/BaseLinker/Configure";

    /// <summary>
    /// Takes name/value pairs rather than a dictionary, so order is kept and a name may repeat; for
    /// example Form(("save", "save")) posts the body save=save.
    /// </summary>
    internal static FormUrlEncodedContent Form(params (string Name, string Value)[] fields) =>
        new(fields.Select(field => new KeyValuePair<string, string>(field.Name, field.Value)));

    /// <summary>Opens the page a redirect points to, with the cookies (the notifications) the redirect set.</summary>
    internal static async Task<string> FollowAsync(TestHost host, HttpResponseMessage response)
    {
        // Fails unless the client hands back the 302 itself instead of following it, which is why
        // the cookies are carried over by hand.
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        var request = new HttpRequestMessage(HttpMethod.Get, response.Headers.Location);
        // Only the name=value part before the first semicolon of each Set-Cookie is kept, so "a=1;
        // path=/" and "b=2" become the header "a=1; b=2"; with no Set-Cookie the follow-up goes
        // without this header.
        if (response.Headers.TryGetValues("Set-Cookie", out var cookies))
            request.Headers.Add("Cookie", string.Join("; ", cookies.Select(cookie => cookie.Split(';')[0])));
        return await (await host.Client.SendAsync(request)).Content.ReadAsStringAsync();
    }

    /// <summary>Posts the page's configuration form back as a browser would, with the given fields changed.</summary>
    private static Task<HttpResponseMessage> PostFormAsync(TestHost host, string page, params (string Name, string Value)[] changes)
    {
        // The page must hold this exact opening tag and a later </form>, otherwise an index is -1
        // and the call throws; only the first such form is read.
        var start = page.IndexOf("<form method=\"post\">", StringComparison.Ordinal);
        var form = page[start..page.IndexOf("</form>", start, StringComparison.Ordinal)];
        var fields = new List<(string Name, string Value)>();
        // Only double-quoted name="value" attributes are seen, and values are HTML-decoded before
        // posting. Inputs without a name are skipped, a missing value posts an empty string, and a
        // checkbox is posted only when it carries checked, as a browser does.
        foreach (Match input in Regex.Matches(form, "<input ([^>]*)>"))
        {
            var attributes = Regex.Matches(input.Groups[1].Value, "([\\w-]+)=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => WebUtility.HtmlDecode(m.Groups[2].Value));
            if (attributes.ContainsKey("name") && (attributes.GetValueOrDefault("type") != "checkbox" || attributes.ContainsKey("checked")))
                fields.Add((attributes["name"], attributes.GetValueOrDefault("value", string.Empty)));
        }
        // Only options written with selected="selected" directly before value count, so a select
        // without such an option posts nothing, and each selected option of a multi-select adds
        // its own field.
        foreach (Match select in Regex.Matches(form, "<select [^>]*name=\"([^\"]*)\"[^>]*>(.*?)</select>", RegexOptions.Singleline))
            foreach (Match option in Regex.Matches(select.Groups[2].Value, "<option selected=\"selected\" value=\"([^\"]*)\""))
                fields.Add((select.Groups[1].Value, option.Groups[1].Value));
        // Every field with a changed name is dropped first, so a change replaces all its copies
        // instead of adding a second value; names the form lacks, such as a button name, are
        // simply added.
        fields.RemoveAll(field => changes.Any(change => change.Name == field.Name));
        return host.Client.PostAsync(ConfigureUrl, Form([.. fields, .. changes]));
    }

    /// <summary>
    /// Loads settings for that store as nopCommerce does, so a store without its own row reads the
    /// all-stores (0) value; ExistsAsync is what tells a store-specific row apart.
    /// </summary>
    private static Task<T> SettingAsync<T>(TestHost host, Func<BaseLinkerSettings, T> value, int storeId) => host.RunAsync(async services =>
        value(await services.GetRequiredService<ISettingService>().LoadSettingAsync<BaseLinkerSettings>(storeId)));

    /// <summary>
    /// True only when a row exists for exactly this store and setting, which SettingAsync cannot
    /// show because of that fallback.
    /// </summary>
    private static Task<bool> ExistsAsync<T>(TestHost host, System.Linq.Expressions.Expression<Func<BaseLinkerSettings, T>> setting, int storeId) =>
        host.RunAsync(services => services.GetRequiredService<ISettingService>().SettingExistsAsync(new BaseLinkerSettings(), setting, storeId));


    /// <summary>
    /// The tests address this added store as store id 2.
    /// </summary>
    private static Task AddStoreAsync(TestHost host) => host.RunAsync(services =>
        services.GetRequiredService<IRepository<Store>>().InsertAsync(new Store { Name = "Second", Url = "http://second.example/", DefaultLanguageId = 1 }));

    [Fact]
    public async Task Configure_page_shows_api_lists_last_call_queue_counts_shared_password_and_licence()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await host.ChangeSettingsAsync<BaseLinkerSettings>(settings => (settings.ApiToken, settings.CommunicationPassword) = (Token, "secret"));
        await AddStoreAsync(host);
        // Three queue rows, one per status, so the count 1 / 1 shows that Done rows are left out.
        await host.RunAsync(async services =>
        {
            var queue = services.GetRequiredService<IRepository<BaseLinkerQueueItem>>();
            foreach (var status in new[] { QueueStatus.Pending, QueueStatus.Failed, QueueStatus.Done })
                await queue.InsertAsync(new BaseLinkerQueueItem { StoreId = 1, OrderId = 1, Status = status, NextAttemptOnUtc = DateTime.UtcNow, CreatedOnUtc = DateTime.UtcNow });
        });
        // Calls the connector with the shared password so the page has a last call to report, with
        // its action name in brackets.
        await host.Client.PostAsync("/" + BaseLinkerDefaults.ConnectorPath, Form((ConnectorRequest.PasswordField, "secret"), ("action", "FileVersion")));

        var page = await host.Client.GetStringAsync(ConfigureUrl);

        Assert.Contains("<option value=\"1001\">Stand-in store (1001)</option>", page);
        Assert.DoesNotContain("Personal (0)", page);
        Assert.Contains("<option value=\"101\">New orders</option>", page);
        Assert.Matches(@"Last BaseLinker call: \d{4}-\d\d-\d\d \d\d:\d\d:\d\d \(FileVersion\)", page);
        Assert.Contains("Queue (pending / failed): 1 / 1", page);
        Assert.Contains("<code>http://localhost/Plugins/BaseLinker/Connector</code>", page);
        Assert.Contains("Another store uses the same password.", page);
        Assert.Contains("Licence: Registered", page);
        // The settings controller's own Configure route renders the same lists.
        Assert.Contains("Stand-in store (1001)", await host.Client.GetStringAsync(Settings + "Configure"));
    }

    [Fact]
    public async Task Save_keeps_a_field_for_the_chosen_store_with_its_override_and_for_all_stores_in_scope_zero()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await AddStoreAsync(host);
        // Switches the admin's active store scope to the added store, so the page renders
        // _OverrideForStore checkboxes and a save writes store 2.
        await host.Client.PostAsync("/Admin/Setting/ChangeStoreScopeConfiguration", Form(("storeid", "2")));

        var page = await host.Client.GetStringAsync(ConfigureUrl);
        // TestMode is sent with its override checked and MaxPushAttempts without one, so only
        // TestMode gets a store-2 row and the all-stores MaxPushAttempts stays at 8.
        var saved = await FollowAsync(host, await PostFormAsync(host, page,
            ("TestMode", "true"), ("TestMode_OverrideForStore", "true"), ("MaxPushAttempts", "5"), ("save", "save")));

        Assert.Contains("<p class=\"success\">The configuration has been saved.</p>", saved);
        Assert.Matches("<input checked=\"checked\"[^>]*id=\"TestMode_OverrideForStore\"", saved);
        Assert.True(await SettingAsync(host, settings => settings.TestMode, 2));
        Assert.False(await SettingAsync(host, settings => settings.TestMode, 0));
        Assert.False(await ExistsAsync(host, settings => settings.MaxPushAttempts, 2));
        Assert.Equal(8, await SettingAsync(host, settings => settings.MaxPushAttempts, 0));

        // Back in the all-stores scope there are no override boxes and every posted value goes to
        // store 0.
        await host.Client.PostAsync("/Admin/Setting/ChangeStoreScopeConfiguration", Form(("storeid", "0")));
        page = await host.Client.GetStringAsync(ConfigureUrl);
        Assert.DoesNotContain("_OverrideForStore", page);
        // Reads the value of the Do not change option from the page; posting it for
        // StatusIdPending leaves that setting as it was.
        var doNotChange = Regex.Match(page, "value=\"([^\"]*)\">Do not change<").Groups[1].Value;
        await PostFormAsync(host, page, ("MaxPushAttempts", "7"), ("StatusIdPending", doNotChange), ("save", "save"));

        Assert.Equal(7, await SettingAsync(host, settings => settings.MaxPushAttempts, 0));
        // The store-2 override written earlier survives a save at scope 0.
        Assert.True(await SettingAsync(host, settings => settings.TestMode, 2));
    }

    [Fact]
    public async Task Test_api_saves_the_token_and_tells_the_result_and_reload_lists_drops_the_cached_lists()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var page = await host.Client.GetStringAsync(ConfigureUrl);

        // A failed connection test still answers with a redirect, and the error shows on the page
        // it leads to.
        var failed = await FollowAsync(host, await PostFormAsync(host, page, ("ApiToken", "wrong-token"), ("testapi", "testapi")));
        Assert.Contains("<p class=\"error\">Connection to BaseLinker failed: ", failed);

        // Posts the form as re-rendered after the failure, now with the valid token; the notice
        // counts one order source and the token is stored at scope 0.
        var passed = await FollowAsync(host, await PostFormAsync(host, failed, ("ApiToken", Token), ("testapi", "testapi")));
        Assert.Contains("<p class=\"success\">The lists have been reloaded from BaseLinker (order sources: 1).</p>", passed);
        Assert.Contains("Stand-in store (1001)", passed);
        Assert.Equal(Token, await SettingAsync(host, settings => settings.ApiToken, 0));

        // Plants a list in the cache under the key built from the token's hash; the page then
        // showing Stale (9) proves the lists are read from that cache.
        await host.RunAsync(services =>
        {
            var cache = services.GetRequiredService<IStaticCacheManager>();
            return cache.SetAsync(cache.PrepareKeyForDefaultCache(BaseLinkerCacheKeys.OrderSourcesCacheKey, BaseLinkerApiClient.GetTokenHash(Token)), new Dictionary<int, string> { [9] = "Stale" });
        });
        Assert.Contains("Stale (9)", await host.Client.GetStringAsync(ConfigureUrl));

        // Posts only the reloadlists button name with no other fields; the reload drops the cached
        // entry and fetches the lists anew.
        var reloaded = await FollowAsync(host, await host.Client.PostAsync(ConfigureUrl, Form(("reloadlists", "reloadlists"))));
        Assert.DoesNotContain("Stale", reloaded);
        Assert.Contains("Stand-in store (1001)", reloaded);
    }

    [Fact]
    public async Task Restore_default_resources_puts_back_changed_and_deleted_texts_and_leaves_the_shop_texts()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await host.RunAsync(async services =>
        {
            // Changes one plugin text and one shop text and deletes a third; the deleted name is
            // given in lower case, the form in which the row is matched here.
            await services.GetRequiredService<ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string> { ["Admin.MelveVo.Plugin.Misc.BaseLinker.Save"] = "Changed", ["Admin.Common.Store.All"] = "Every shop" });
            await services.GetRequiredService<IRepository<LocaleStringResource>>().DeleteAsync(resource => resource.ResourceName == "admin.melvevo.plugin.misc.baselinker.testapi");
        });
        var page = await host.Client.GetStringAsync(ConfigureUrl);
        Assert.Contains(">Changed</button>", page);
        // With its resource gone, the button shows the resource key itself.
        Assert.Contains(">Admin.MelveVo.Plugin.Misc.BaseLinker.TestApi</button>", page);

        var restored = await FollowAsync(host, await host.Client.PostAsync(Settings + "RestoreDefaultResources", null));

        Assert.Contains("<p class=\"success\">The default texts have been restored.</p>", restored);
        Assert.Contains(">Save</button>", restored);
        Assert.Contains(">Save and test the API connection</button>", restored);
        // Restoring touches only the plugin's own resources, so the shop text keeps its change.
        Assert.Equal("Every shop", await host.RunAsync(services => services.GetRequiredService<ILocalizationService>().GetResourceAsync("Admin.Common.Store.All")));
    }

    [Fact]
    public async Task Debug_log_is_written_only_with_show_debug_info_then_downloaded_and_cleared()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        await host.ChangeSettingsAsync<BaseLinkerSettings>(settings => settings.ApiToken = Token);
        // Starts from an empty log so the first GetLogFile check sees only what this test writes.
        await host.Client.PostAsync(Settings + "ClearLogFile", null);
        var page = await host.Client.GetStringAsync(ConfigureUrl);

        await PostFormAsync(host, page, ("testapi", "testapi"));
        // A redirect rather than 200 means there is nothing to download: the API call made without
        // debug output wrote no log.
        Assert.Equal(HttpStatusCode.Redirect, (await host.Client.GetAsync(Settings + "GetLogFile")).StatusCode);

        // Both posts reuse the page fetched before saving, whose box is unchecked, so
        // showDebugInfo is sent again with the test post.
        await PostFormAsync(host, page, ("showDebugInfo", "true"), ("save", "save"));
        await PostFormAsync(host, page, ("showDebugInfo", "true"), ("testapi", "testapi"));
        var file = await host.Client.GetAsync(Settings + "GetLogFile");
        Assert.Equal(HttpStatusCode.OK, file.StatusCode);
        Assert.Equal(PluginLog.LogFileName, file.Content.Headers.ContentDisposition?.FileName);
        // The log line names the API method and the HTTP status of the call.
        Assert.Contains("[BL.API.getOrderSources] http=200", await file.Content.ReadAsStringAsync());

        await host.Client.PostAsync(Settings + "ClearLogFile", null);
        // Clearing brings the redirect back.
        Assert.Equal(HttpStatusCode.Redirect, (await host.Client.GetAsync(Settings + "GetLogFile")).StatusCode);
    }

    [Fact]
    public async Task Extend_trial_shows_the_licence_server_refusal_and_the_trial_stays_expired()
    {
        // Started without licensed: true, so the trial has expired and the extension request is
        // refused.
        await using var host = await TestHost.StartAsync();

        var page = await FollowAsync(host, await host.Client.PostAsync(Settings + "ExtendTrial", null));

        Assert.Contains($"<p class=\"error\">{LicenseServerStandIn.RefusalMessage}</p>", page);
        Assert.DoesNotContain("The trial period has been extended.", page);
        Assert.Contains("Licence: Trial period expired", page);
    }

    [Fact]
    public async Task Order_page_shows_the_card_of_exported_and_imported_orders_and_none_for_an_unlinked_order_when_disabled()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        // Three orders in store 1: E-1 gets an export link, a failed status-push queue row and one
        // log row, I-1 an import link, and U-1 nothing.
        var (exported, imported, unlinked) = await host.RunAsync(async services =>
        {
            var orders = services.GetRequiredService<IRepository<Order>>();
            var ids = new List<int>();
            foreach (var number in new[] { "E-1", "I-1", "U-1" })
            {
                var order = new Order { OrderGuid = Guid.NewGuid(), StoreId = 1, CustomOrderNumber = number, CreatedOnUtc = DateTime.UtcNow };
                await orders.InsertAsync(order);
                ids.Add(order.Id);
            }
            var links = services.GetRequiredService<IRepository<BaseLinkerOrderLink>>();
            await links.InsertAsync(new BaseLinkerOrderLink
            {
                OrderId = ids[0], StoreId = 1, Direction = OrderLinkDirection.Exported, BaseLinkerOrderId = 555, ExportCount = 2,
                CourierName = "DPD", TrackingNumbers = "TRK1\nTRK2", CreatedOnUtc = DateTime.UtcNow
            });
            await links.InsertAsync(new BaseLinkerOrderLink
            {
                OrderId = ids[1], StoreId = 1, Direction = OrderLinkDirection.Imported, BaseLinkerOrderId = 777, MarketplaceName = "Allegro",
                ClientLogin = "buyer1", CreatedOnUtc = DateTime.UtcNow
            });
            await services.GetRequiredService<IRepository<BaseLinkerQueueItem>>().InsertAsync(new BaseLinkerQueueItem
            {
                StoreId = 1, OrderId = ids[0], Action = QueueAction.StatusPush, Status = QueueStatus.Failed, Attempts = 3, LastError = "Token expired",
                NextAttemptOnUtc = DateTime.UtcNow, CreatedOnUtc = DateTime.UtcNow
            });
            await services.GetRequiredService<IRepository<BaseLinkerLog>>().InsertAsync(new BaseLinkerLog { StoreId = 1, OrderId = ids[0], ActionName = "setOrderStatus", CreatedOnUtc = DateTime.UtcNow });
            return (ids[0], ids[1], ids[2]);
        });

        var card = await host.Client.GetStringAsync($"/Admin/Order/Edit/{exported}");
        Assert.Contains("555 (exported to BaseLinker)", card);
        // Tracking numbers stored one per line are shown after the courier, joined by a comma.
        Assert.Contains("DPD TRK1, TRK2", card);
        // The queue row reads its action as Send status, then status, attempts, an empty cell and
        // the last error.
        Assert.Contains("<td>Send status</td><td>Failed</td><td>3</td><td></td><td>Token expired</td>", card);
        Assert.Contains($"href=\"/Admin/BaseLinkerOrder/PreviewJson?orderId={exported}\"", card);
        Assert.Contains($"/Admin/BaseLinkerOrder/PushNow?orderId={exported}", card);
        Assert.Contains($"href=\"/Admin/BaseLinkerLog/List?orderId={exported}\">BaseLinker log (1)</a>", card);

        card = await host.Client.GetStringAsync($"/Admin/Order/Edit/{imported}");
        Assert.Contains("777 (added by BaseLinker)", card);
        Assert.Contains("Allegro  buyer1", card);

        Assert.Contains("BaseLinker has not taken this order yet.", await host.Client.GetStringAsync($"/Admin/Order/Edit/{unlinked}"));
        // Once disabled, an order without a link gets no card at all, while a linked order still
        // gets one carrying the disabled notice.
        await host.ChangeSettingsAsync<BaseLinkerSettings>(settings => settings.Enabled = false);
        Assert.DoesNotContain("baselinker-card", await host.Client.GetStringAsync($"/Admin/Order/Edit/{unlinked}"));
        Assert.Contains("The integration is disabled for this store.", await host.Client.GetStringAsync($"/Admin/Order/Edit/{imported}"));
    }

    [Fact]
    public async Task Licence_message_is_on_the_system_warnings_page_unless_the_licence_is_valid()
    {
        // Each pass starts and disposes its own host, because the licence state is chosen when the
        // host starts.
        foreach (var licensed in new[] { false, true })
        {
            await using var host = await TestHost.StartAsync(licensed);
            var page = await host.Client.GetStringAsync("/Admin/Common/Warnings");

            if (licensed)
                Assert.DoesNotContain(PluginLog.SystemName, page);
            else
                Assert.Contains($"<td>{SystemWarningLevel.CopyrightRemovalKey}</td><td>{PluginLog.SystemName}: ", page);
            // The licence server's refusal text is on the page exactly when the licence is not
            // valid.
            Assert.Equal(!licensed, page.Contains(LicenseServerStandIn.RefusalMessage));
        }
    }
}
