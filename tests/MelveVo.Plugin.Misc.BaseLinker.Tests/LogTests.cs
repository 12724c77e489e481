/*
 * Integration tests for the admin log pages and the log service. Rows are inserted straight
 * through the repository, and the grid is then searched through its LogList POST endpoint. Single
 * entries are viewed and deleted through admin routes, while the log-mode filter and the retention
 * cleanup are called on the service directly. The grid returns entries newest first by
 * CreatedOnUtc, which the expected id orders below rely on.
 */
using System.Net;
using System.Text.Json.Nodes;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using MelveVo.Plugin.Misc.BaseLinker.Services;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;

namespace MelveVo.Plugin.Misc.BaseLinker.Tests;

public class LogTests
{
    private const string Log = "/Admin/BaseLinkerLog/";

    /// <summary>
    /// Inserts the entries one by one; InsertAsync fills in each Id, and the ids come back in
    /// argument order so tests can index them.
    /// </summary>
    private static Task<List<int>> AddAsync(TestHost host, params BaseLinkerLog[] entries) => host.RunAsync(async services =>
    {
        foreach (var entry in entries)
            await services.GetRequiredService<IRepository<BaseLinkerLog>>().InsertAsync(entry);
        return entries.Select(entry => entry.Id).ToList();
    });

    /// <summary>
    /// ActionName and Message are set from the type and level names, so rows can be told apart by
    /// those texts without extra setup.
    /// </summary>
    private static BaseLinkerLog Entry(BaseLinkerLogType type, BaseLinkerLogLevel level, DateTime createdOnUtc, int storeId = 1, int orderId = 0, string details = null) =>
        new() { StoreId = storeId, LogType = type, LogLevel = level, OrderId = orderId, ActionName = type.ToString(), Message = level.ToString(), Details = details, CreatedOnUtc = createdOnUtc };

    /// <summary>Posts the grid's search as the list page does; returns the total and the ids of the page.</summary>
    private static async Task<(int Total, List<int> Ids)> SearchAsync(TestHost host, params (string Name, string Value)[] fields)
    {
        // A page length of 15 is appended after the caller's fields, so the four-row fixtures fit
        // on one page.
        var response = await host.Client.PostAsync(Log + "LogList", AdminPagesTests.Form([.. fields, ("Length", "15")]));
        var json = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        return ((int)json["recordsTotal"]!, json["data"]!.AsArray().Select(item => (int)item!["id"]!).ToList());
    }

    [Fact]
    public async Task Log_list_opens_and_its_grid_filters_by_each_field_and_pages()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var now = DateTime.UtcNow;
        var ids = await AddAsync(host,
            Entry(BaseLinkerLogType.Connector, BaseLinkerLogLevel.Success, now.AddDays(-3), details: "alpha"),
            Entry(BaseLinkerLogType.ApiPush, BaseLinkerLogLevel.Error, now.AddDays(-1), orderId: 5, details: "token expired"),
            Entry(BaseLinkerLogType.ApiCall, BaseLinkerLogLevel.Warning, now.AddMinutes(-1), storeId: 0),
            Entry(BaseLinkerLogType.ApiPush, BaseLinkerLogLevel.Success, now, orderId: 5));

        Assert.Contains("<form id=\"search\"", await host.Client.GetStringAsync(Log + "List"));
        Assert.Contains("id=\"OrderId\" name=\"OrderId\" value=\"5\"", await host.Client.GetStringAsync(Log + "List?orderId=5"));

        // No filter returns all four rows, newest first: ids[3] (now), ids[2] (one minute ago),
        // ids[1] (one day ago), ids[0] (three days ago).
        Assert.Equal([ids[3], ids[2], ids[1], ids[0]], (await SearchAsync(host)).Ids);
        // Only the entry with StoreId 0 drops out.
        Assert.Equal([ids[3], ids[1], ids[0]], (await SearchAsync(host, ("StoreId", "1"))).Ids);
        Assert.Equal([ids[3], ids[1]], (await SearchAsync(host, ("LogTypeId", ((int)BaseLinkerLogType.ApiPush).ToString()))).Ids);
        Assert.Equal([ids[2]], (await SearchAsync(host, ("LogLevelId", ((int)BaseLinkerLogLevel.Warning).ToString()))).Ids);
        Assert.Equal([ids[3], ids[1]], (await SearchAsync(host, ("OrderId", "5"))).Ids);
        Assert.Equal([ids[1]], (await SearchAsync(host, ("SearchText", "expired"))).Ids);
        // The range runs from the date two days ago to yesterday's date. The entry one day back
        // falls inside it, so the To date takes in that day's time of day, while the three-day-old
        // entry and the two recent ones fall outside.
        Assert.Equal([ids[1]], (await SearchAsync(host, ("CreatedFrom", now.AddDays(-2).ToString("yyyy-MM-dd")), ("CreatedTo", now.AddDays(-1).ToString("yyyy-MM-dd")))).Ids);
        // Start 2 skips the two newest rows, so the page begins at ids[1] then ids[0];
        // recordsTotal still reports all four rows.
        var (total, paged) = await SearchAsync(host, ("Start", "2"), ("Length", "2"));
        Assert.Equal((4, ids[1], ids[0]), (total, paged[0], paged[1]));

        // With a length of 1, only the newest row (ApiPush, Success, order 5) comes back; the grid
        // sends display texts rather than enum numbers.
        var item = JsonNode.Parse(await (await host.Client.PostAsync(Log + "LogList", AdminPagesTests.Form(("Length", "1")))).Content.ReadAsStringAsync())!["data"]![0]!;
        Assert.Equal(("API push", "Success", "5", "Stand-in store"), ((string)item["logType"], (string)item["logLevel"], (string)item["customOrderNumber"], (string)item["storeName"]));
    }

    [Fact]
    public async Task Log_entry_page_shows_the_entry_with_its_order_and_a_missing_entry_returns_to_the_list()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var orderId = await host.RunAsync(async services =>
        {
            var order = new Order { OrderGuid = Guid.NewGuid(), StoreId = 1, CustomOrderNumber = "A-7", CreatedOnUtc = DateTime.UtcNow };
            await services.GetRequiredService<IRepository<Order>>().InsertAsync(order);
            return order.Id;
        });
        var id = (await AddAsync(host, Entry(BaseLinkerLogType.ApiPush, BaseLinkerLogLevel.Error, DateTime.UtcNow, orderId: orderId, details: "[Request] setOrderStatus")))[0];

        var page = await host.Client.GetStringAsync(Log + $"View/{id}");

        // The entry page links the order's edit page under its custom order number and shows the
        // details unformatted in a pre block.
        Assert.Contains($"<a href=\"/Admin/Order/Edit/{orderId}\">A-7</a>", page);
        Assert.Contains("<td>API push</td>", page);
        Assert.Contains("<td>Error</td>", page);
        Assert.Contains("<pre>[Request] setOrderStatus</pre>", page);
        Assert.Contains($"action=\"/Admin/BaseLinkerLog/Delete/{id}\"", page);
        // An unknown id redirects to the list rather than returning an error status.
        var missing = await host.Client.GetAsync(Log + "View/999");
        Assert.Equal((HttpStatusCode.Redirect, "/Admin/BaseLinkerLog/List"), (missing.StatusCode, missing.Headers.Location?.ToString()));
    }

    [Fact]
    public async Task Delete_delete_selected_and_clear_all_remove_log_entries()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var ids = await AddAsync(host, Enumerable.Range(0, 4).Select(minutes => Entry(BaseLinkerLogType.Connector, BaseLinkerLogLevel.Success, DateTime.UtcNow.AddMinutes(minutes))).ToArray());

        // Single delete answers with a redirect. DeleteSelected reads repeated selectedIds fields
        // and answers with JSON, and with no ids at all it returns 204.
        Assert.Equal(HttpStatusCode.Redirect, (await host.Client.PostAsync(Log + $"Delete/{ids[0]}", null)).StatusCode);
        Assert.Equal("{\"result\":true}", await (await host.Client.PostAsync(Log + "DeleteSelected", AdminPagesTests.Form(("selectedIds", $"{ids[1]}"), ("selectedIds", $"{ids[2]}")))).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NoContent, (await host.Client.PostAsync(Log + "DeleteSelected", null)).StatusCode);
        Assert.Equal([ids[3]], (await SearchAsync(host)).Ids);

        await host.Client.PostAsync(Log + "ClearAll", null);
        Assert.Equal(0, (await SearchAsync(host)).Total);
    }

    [Fact]
    public async Task Log_mode_keeps_all_levels_warnings_and_errors_or_errors_only()
    {
        await using var host = await TestHost.StartAsync(licensed: true);

        var kept = await host.RunAsync(async services =>
        {
            var logService = services.GetRequiredService<IBaseLinkerLogService>();
            // Every mode is paired with every level. ActionName is set to the mode's name, so the
            // rows group by mode. LogAsync takes the settings object as an argument, so the mode
            // comes from it rather than from stored settings.
            foreach (var mode in Enum.GetValues<IntegrationLogMode>())
                foreach (var level in Enum.GetValues<BaseLinkerLogLevel>())
                    await logService.LogAsync(new BaseLinkerSettings { LogMode = mode }, 1, BaseLinkerLogType.Connector, level, mode.ToString(), "message");
            return services.GetRequiredService<IRepository<BaseLinkerLog>>().Table.ToList()
                .GroupBy(entry => entry.ActionName).ToDictionary(group => group.Key, group => group.Select(entry => entry.LogLevel).ToList());
        });

        Assert.Equal([BaseLinkerLogLevel.Success, BaseLinkerLogLevel.Warning, BaseLinkerLogLevel.Error], kept[nameof(IntegrationLogMode.All)]);
        Assert.Equal([BaseLinkerLogLevel.Warning, BaseLinkerLogLevel.Error], kept[nameof(IntegrationLogMode.WarningsAndErrors)]);
        Assert.Equal([BaseLinkerLogLevel.Error], kept[nameof(IntegrationLogMode.ErrorsOnly)]);
    }

    [Fact]
    public async Task Old_entries_are_removed_after_the_retention_days_and_kept_when_retention_is_off()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var ids = await AddAsync(host,
            Entry(BaseLinkerLogType.Connector, BaseLinkerLogLevel.Success, DateTime.UtcNow.AddDays(-10)),
            Entry(BaseLinkerLogType.Connector, BaseLinkerLogLevel.Success, DateTime.UtcNow.AddDays(-6)));

        // Zero days turns retention off and keeps both rows. Seven days then removes the
        // ten-day-old row and keeps the six-day-old one. The order matters, since running seven
        // first would leave only one row for the zero-day check.
        foreach (var (days, left) in new[] { (0, 2), (7, 1) })
        {
            await host.RunAsync(async services =>
            {
                var settingService = services.GetRequiredService<ISettingService>();
                // Saved for store 0; DeleteOldRecordsAsync takes no arguments and must read the
                // retention setting from storage.
                await settingService.SaveSettingAsync(new BaseLinkerSettings { LogRetentionDays = days }, settings => settings.LogRetentionDays, 0);
                await services.GetRequiredService<IBaseLinkerLogService>().DeleteOldRecordsAsync();
            });
            Assert.Equal(left, (await SearchAsync(host)).Total);
        }
        Assert.Equal([ids[1]], (await SearchAsync(host)).Ids);
    }
}
