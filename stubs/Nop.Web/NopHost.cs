// Stand-in of the nopCommerce web application (the start): it seeds its SQLite file, loads the plugin the way
// nopCommerce does (plugin.json, INopStartup, IRouteProvider, consumers, schedule tasks), installs it on first start,
// and routes the plugin's calls to BaseLinker's API and the licence server to in-process stand-ins.
using System.Reflection;
using FluentMigrator.Runner;
using MelveVo.Plugin.Misc.BaseLinker;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using Nop.Web.Framework.Mvc.Routing;
using Nop.Web.OutsideServers;

namespace Nop.Web;

public static class NopHost
{
    public const string PluginFolder = "Plugins/MelveVo.Plugin.Misc.BaseLinker";

    public static Assembly PluginAssembly => typeof(BaseLinkerPlugin).Assembly;

    /// <summary>Builds the host; <paramref name="configure"/> lets a test change configuration or services before the build.</summary>
    public static WebApplication CreateApp(string[] args, Action<WebApplicationBuilder> configure = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory, ApplicationName = typeof(NopHost).Assembly.GetName().Name });
        builder.Host.UseDefaultServiceProvider(options => { options.ValidateScopes = false; options.ValidateOnBuild = false; });
        var services = builder.Services;
        var configuration = builder.Configuration;

        services.AddHttpContextAccessor();
        services.AddControllersWithViews().AddRazorRuntimeCompilation().ConfigureApplicationPartManager(manager =>
        {
            if (manager.ApplicationParts.All(part => part.Name != PluginAssembly.GetName().Name))
                manager.ApplicationParts.Add(new Microsoft.AspNetCore.Mvc.ApplicationParts.AssemblyPart(PluginAssembly));
        });

        services.AddSingleton(_ =>
        {
            var connection = new SqliteConnectionStringBuilder(configuration["Data:ConnectionString"]);
            connection.DataSource = Path.Combine(builder.Environment.ContentRootPath, connection.DataSource);
            Directory.CreateDirectory(Path.GetDirectoryName(connection.DataSource)!);
            return new DataSettings { ConnectionString = connection.ToString() };
        });
        services.AddScoped<NopDataConnection>();

        // each stand-in service for the nopCommerce interfaces it implements
        foreach (var type in typeof(ISettingService).Assembly.GetExportedTypes().Where(type => type.IsClass && !type.IsAbstract
                     && !typeof(BaseEntity).IsAssignableFrom(type) && !typeof(ISettings).IsAssignableFrom(type) && !typeof(IPlugin).IsAssignableFrom(type)))
            foreach (var contract in type.GetInterfaces().Where(contract => contract.Namespace?.StartsWith("Nop.") == true
                         && !typeof(System.Collections.IEnumerable).IsAssignableFrom(contract) && !contract.Name.StartsWith("IEntityBuilder") && contract != typeof(Nop.Data.Mapping.INameCompatibility)))
                services.AddScoped(type.IsGenericTypeDefinition ? contract.GetGenericTypeDefinition() : contract, type);

        services.AddSingleton<Nop.Core.Caching.IStaticCacheManager, Nop.Core.Caching.MemoryCacheManager>();
        services.AddSingleton<Nop.Core.Caching.ILocker, Nop.Core.Caching.Locker>();

        // settings classes are resolved for the current store, as nopCommerce does
        foreach (var type in typeof(ISettings).Assembly.GetExportedTypes().Concat(PluginAssembly.GetExportedTypes())
                     .Where(type => typeof(ISettings).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract))
            services.AddScoped(type, serviceProvider => LoadSettings(serviceProvider, type));

        // the plugin
        var descriptor = JsonConvert.DeserializeObject<PluginDescriptor>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, PluginFolder, "plugin.json")));
        descriptor.PluginType = PluginAssembly.GetExportedTypes().Single(type => typeof(IPlugin).IsAssignableFrom(type) && !type.IsAbstract);
        descriptor.Installed = false;
        services.AddSingleton(descriptor);
        services.AddScoped(descriptor.PluginType, serviceProvider =>
        {
            var plugin = (IPlugin)ActivatorUtilities.CreateInstance(serviceProvider, descriptor.PluginType);
            plugin.PluginDescriptor = descriptor;
            return plugin;
        });
        foreach (var contract in descriptor.PluginType.GetInterfaces().Where(contract => typeof(IPlugin).IsAssignableFrom(contract)))
            services.AddScoped(contract, serviceProvider => serviceProvider.GetRequiredService(descriptor.PluginType));
        foreach (var type in PluginAssembly.GetExportedTypes().Where(type => !type.IsAbstract))
        {
            foreach (var contract in type.GetInterfaces().Where(contract => contract.IsGenericType && contract.GetGenericTypeDefinition() == typeof(IConsumer<>)))
                services.AddScoped(contract, type);
            if (typeof(IScheduleTask).IsAssignableFrom(type))
                services.AddScoped(type);
            if (typeof(INopStartup).IsAssignableFrom(type))
                ((INopStartup)Activator.CreateInstance(type)).ConfigureServices(services, configuration);
        }

        // outside servers answered in-process: no request leaves the machine
        services.AddHttpClient();
        services.AddSingleton(serviceProvider => new BaseLinkerApiReplacement(configuration["BaseLinkerApi:Token"],
            configuration.GetSection("BaseLinkerApi:OrderSources").GetChildren().ToDictionary(group => group.Key,
                group => (IDictionary<string, string>)group.GetChildren().ToDictionary(source => source.Key, source => source.Value)),
            configuration.GetSection("BaseLinkerApi:OrderStatuses").GetChildren()
                .Select(status => new MelveVo.Plugin.Misc.BaseLinker.Api.ApiOrderStatus { Id = int.Parse(status.Key), Name = status.Value }),
            DataFile(serviceProvider, "baselinker-api.json")));
        services.AddSingleton<LicenseServerStandIn>();
        services.AddTransient<OutsideServersHandler>();
        services.ConfigureHttpClientDefaults(client => client.AddHttpMessageHandler<OutsideServersHandler>());
        services.AddHostedService<ScheduleTaskRunner>();

        configure?.Invoke(builder);

        var app = builder.Build();
        EngineContext.Current.ServiceProvider = app.Services;
        StartAsync(app.Services, builder.Configuration, app.Urls).GetAwaiter().GetResult();

        foreach (var type in PluginAssembly.GetExportedTypes().Where(type => typeof(INopStartup).IsAssignableFrom(type) && !type.IsAbstract))
            ((INopStartup)Activator.CreateInstance(type)).Configure(app);
        foreach (var routeProvider in PluginAssembly.GetExportedTypes().Where(type => typeof(IRouteProvider).IsAssignableFrom(type) && !type.IsAbstract)
                     .Select(type => (IRouteProvider)Activator.CreateInstance(type)).OrderByDescending(provider => provider.Priority))
            routeProvider.RegisterRoutes(app);
        app.MapControllerRoute("areaRoute", "{area:exists}/{controller=Home}/{action=Index}/{id?}");
        app.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
        return app;
    }

    private static object LoadSettings(IServiceProvider serviceProvider, Type type)
    {
        var storeId = serviceProvider.GetRequiredService<IStoreContext>().GetCurrentStoreAsync().GetAwaiter().GetResult()?.Id ?? 0;
        var task = (Task)typeof(ISettingService).GetMethod(nameof(ISettingService.LoadSettingAsync))!.MakeGenericMethod(type)
            .Invoke(serviceProvider.GetRequiredService<ISettingService>(), [storeId])!;
        task.GetAwaiter().GetResult();
        return task.GetType().GetProperty("Result")!.GetValue(task);
    }

    /// <summary>First start: the tables, the seed data and the plugin's installation; later starts update the installed plugin when its version changed.</summary>
    private static async Task StartAsync(IServiceProvider services, IConfiguration configuration, ICollection<string> urls)
    {
        using var scope = services.CreateScope();
        var provider = scope.ServiceProvider;
        provider.GetRequiredService<NopDataConnection>().CreateTables(typeof(BaseEntity).Assembly.GetExportedTypes()
            .Where(type => typeof(BaseEntity).IsAssignableFrom(type) && !type.IsAbstract));

        var stores = provider.GetRequiredService<IRepository<Store>>();
        var firstStart = !stores.Table.Any();
        if (firstStart)
        {
            var url = configuration["Store:Url"];
            if (string.IsNullOrEmpty(url))
                url = (configuration["urls"] ?? urls.FirstOrDefault() ?? "http://127.0.0.1:5080").Split(';')[0];
            var language = new Language { Name = "English", LanguageCulture = "en-US", Published = true, DisplayOrder = 1 };
            await provider.GetRequiredService<IRepository<Language>>().InsertAsync(language);
            await stores.InsertAsync(new Store { Name = configuration["Store:Name"], Url = url.TrimEnd('/') + "/", DefaultLanguageId = language.Id });
            // nopCommerce's own texts that the plugin reads
            await provider.GetRequiredService<Nop.Services.Localization.ILocalizationService>().AddOrUpdateLocaleResourceAsync(new Dictionary<string, string>
            {
                ["Admin.Common.Store.All"] = "All",
                ["Admin.Common.All"] = "All",
                ["Admin.Common.TaskSuccessfullyProcessed"] = "The task has been processed successfully."
            });
            var currency = new Currency { Name = "Polish zloty", CurrencyCode = "PLN", Rate = 1 };
            await provider.GetRequiredService<IRepository<Currency>>().InsertAsync(currency);
            await provider.GetRequiredService<ISettingService>().SaveSettingAsync(new CurrencySettings { PrimaryStoreCurrencyId = currency.Id });
            var customers = provider.GetRequiredService<IRepository<Customer>>();
            await customers.InsertAsync(new Customer { CustomerGuid = Guid.NewGuid(), Email = "admin@yourstore.com", Active = true, CreatedOnUtc = DateTime.UtcNow });
            await customers.InsertAsync(new Customer { CustomerGuid = Guid.NewGuid(), SystemName = "BackgroundTask", Active = true, CreatedOnUtc = DateTime.UtcNow });
            var weights = provider.GetRequiredService<IRepository<MeasureWeight>>();
            await weights.InsertAsync(new MeasureWeight { SystemKeyword = "kg", Ratio = 1 });
            await weights.InsertAsync(new MeasureWeight { SystemKeyword = "grams", Ratio = 1000 });
            var dimensions = provider.GetRequiredService<IRepository<MeasureDimension>>();
            await dimensions.InsertAsync(new MeasureDimension { SystemKeyword = "meters", Ratio = 1 });
            await dimensions.InsertAsync(new MeasureDimension { SystemKeyword = "millimetres", Ratio = 1000 });
        }

        var descriptor = provider.GetRequiredService<PluginDescriptor>();
        var installed = ReadInstalledPlugins(provider);
        if (installed.TryGetValue(descriptor.SystemName, out var installedVersion))
        {
            descriptor.Installed = true;
            if (installedVersion != descriptor.Version)
            {
                await ((IPlugin)provider.GetRequiredService(descriptor.PluginType)).UpdateAsync(installedVersion, descriptor.Version);
                WriteInstalledPlugins(provider, descriptor, true);
            }
        }
        else if (firstStart)
            await InstallPluginAsync(services);
    }

    /// <summary>A file kept beside the SQLite file.</summary>
    private static string DataFile(IServiceProvider provider, string name) => Path.Combine(Path.GetDirectoryName(
        new SqliteConnectionStringBuilder(provider.GetRequiredService<DataSettings>().ConnectionString).DataSource)!, name);

    /// <summary>The installed plugins and their versions.</summary>
    private static string InstalledPluginsFile(IServiceProvider provider) => DataFile(provider, "plugins.json");

    private static Dictionary<string, string> ReadInstalledPlugins(IServiceProvider provider) =>
        File.Exists(InstalledPluginsFile(provider))
            ? JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(InstalledPluginsFile(provider)))
            : [];

    private static void WriteInstalledPlugins(IServiceProvider provider, PluginDescriptor descriptor, bool installed)
    {
        var plugins = ReadInstalledPlugins(provider);
        if (installed)
            plugins[descriptor.SystemName] = descriptor.Version;
        else
            plugins.Remove(descriptor.SystemName);
        File.WriteAllText(InstalledPluginsFile(provider), JsonConvert.SerializeObject(plugins));
        descriptor.Installed = installed;
    }

    private static IMigrationRunner CreateMigrationRunner(IServiceProvider services) =>
        new ServiceCollection().AddFluentMigratorCore()
            .ConfigureRunner(runner => runner.AddSQLite().WithGlobalConnectionString(services.GetRequiredService<DataSettings>().ConnectionString)
                .ScanIn(PluginAssembly).For.Migrations())
            .BuildServiceProvider().GetRequiredService<IMigrationRunner>();

    /// <summary>Installs the plugin: its migrations, then its InstallAsync.</summary>
    public static async Task InstallPluginAsync(IServiceProvider services)
    {
        CreateMigrationRunner(services).MigrateUp();
        using var scope = services.CreateScope();
        var descriptor = scope.ServiceProvider.GetRequiredService<PluginDescriptor>();
        await ((IPlugin)scope.ServiceProvider.GetRequiredService(descriptor.PluginType)).InstallAsync();
        WriteInstalledPlugins(scope.ServiceProvider, descriptor, true);
    }

    /// <summary>Uninstalls the plugin: its UninstallAsync, then its migrations down.</summary>
    public static async Task UninstallPluginAsync(IServiceProvider services)
    {
        using var scope = services.CreateScope();
        var descriptor = scope.ServiceProvider.GetRequiredService<PluginDescriptor>();
        await ((IPlugin)scope.ServiceProvider.GetRequiredService(descriptor.PluginType)).UninstallAsync();
        CreateMigrationRunner(services).MigrateDown(0);
        WriteInstalledPlugins(scope.ServiceProvider, descriptor, false);
    }
}

/// <summary>Runs each enabled schedule task every <see cref="ScheduleTask.Seconds"/>.</summary>
public class ScheduleTaskRunner : BackgroundService
{
    private readonly IServiceProvider _services;
    private readonly ILogger<ScheduleTaskRunner> _logger;

    public ScheduleTaskRunner(IServiceProvider services, ILogger<ScheduleTaskRunner> logger)
    {
        _services = services;
        _logger = logger;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            await RunDueTasksAsync();
            await Task.Delay(TimeSpan.FromSeconds(1), stoppingToken).ContinueWith(_ => { });
        }
    }

    public async Task RunDueTasksAsync()
    {
        using var scope = _services.CreateScope();
        var taskService = (ScheduleTaskService)scope.ServiceProvider.GetRequiredService<IScheduleTaskService>();
        foreach (var task in (await taskService.GetAllTasksAsync()).Where(task => task.Enabled && (task.LastStartUtc ?? DateTime.MinValue).AddSeconds(task.Seconds) <= DateTime.UtcNow))
        {
            var type = AppDomain.CurrentDomain.GetAssemblies().Select(assembly => assembly.GetType(task.Type.Split(',')[0].Trim())).FirstOrDefault(found => found != null);
            if (type == null)
                continue;
            task.LastStartUtc = DateTime.UtcNow;
            await taskService.UpdateTaskAsync(task);
            try
            {
                await ((IScheduleTask)scope.ServiceProvider.GetRequiredService(type)).ExecuteAsync();
                task.LastSuccessUtc = DateTime.UtcNow;
            }
            catch (Exception exception)
            {
                _logger.LogError(exception, "Schedule task {Task} failed", task.Name);
                if (task.StopOnError)
                    task.Enabled = false;
            }
            task.LastEndUtc = DateTime.UtcNow;
            await taskService.UpdateTaskAsync(task);
        }
    }
}
