using MelveVo.Plugin.Misc.BaseLinker.Logger;
using Nop.Core;
using Nop.Data;
using Nop.Services.Cms;
using Nop.Services.Common;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Plugins;
using Nop.Services.ScheduleTasks;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Infrastructure;
using System;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.ScheduleTasks;

namespace MelveVo.Plugin.Misc.BaseLinker
{
    public class BaseLinkerPlugin : BasePlugin, IMiscPlugin, IWidgetPlugin
    {
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;
        private readonly IScheduleTaskService _scheduleTaskService;
        private readonly ISettingService _settingService;
        private readonly IWebHelper _webHelper;
        private readonly WidgetSettings _widgetSettings;

        public BaseLinkerPlugin(IRepository<GenericAttribute> genericAttributeRepository,
            IScheduleTaskService scheduleTaskService,
            ISettingService settingService,
            IWebHelper webHelper,
            WidgetSettings widgetSettings)
        {
            _genericAttributeRepository = genericAttributeRepository;
            _scheduleTaskService = scheduleTaskService;
            _settingService = settingService;
            _webHelper = webHelper;
            _widgetSettings = widgetSettings;
        }

        public override string GetConfigurationPageUrl()
        {
            return _webHelper.GetStoreLocation() + @"Plugins/ZENDATRA/BaseLinker/Configure";
        }

        /// <summary>
        /// Gets widget zones where this widget should be rendered
        /// </summary>
        /// <returns>Widget zones</returns>
        public Task<IList<string>> GetWidgetZonesAsync()
        {
            return Task.FromResult<IList<string>>(new List<string>
            {
                AdminWidgetZones.OrderDetailsBlock
            });
        }

        /// <summary>
        /// Gets a type of a view component for displaying widget
        /// </summary>
        /// <param name="widgetZone">Name of the widget zone</param>
        /// <returns>View component type</returns>
        public Type GetWidgetViewComponent(string widgetZone)
        {
            ArgumentNullException.ThrowIfNull(widgetZone);

            return typeof(Components.BaseLinkerViewComponent);
        }

        /// <summary>
        /// Gets a value indicating whether to hide this plugin
        /// </summary>
        public bool HideInWidgetList => true;

        public override async Task InstallAsync()
        {
            await InstallLocaleResources.InstallAsync();

            await _settingService.SaveSettingAsync(new BaseLinkerSettings
            {
                Enabled = true,
                CommunicationPassword = string.Empty,
                ExportOrdersOfAllStores = false,
                TestMode = false,
                OfferOrders = true,
                ExportOrderStatusIds = "",
                ExportFromDateUtc = DateTime.UtcNow.AddDays(-1),
                TreatCodAsPaid = true,
                CodPaymentMethodSystemNames = "",
                ExcludeBaseLinkerOrders = true,
                ExportAmountsInOrderCurrency = true,
                AdjustmentMode = Domain.OrderAdjustmentMode.DistributeOverItems,
                AppendAttributesToItemName = true,
                WantInvoiceMode = Domain.WantInvoiceMode.CompanyOrVatNumber,
                NipAddressAttributeId = 0,
                IncludeCheckoutAttributesInComments = true,
                PickupPointAttributeKeys = "pickuppoint, pickuplockerid, lockerid",
                ApplyStatusUpdates = true,
                ApplyPaidUpdates = true,
                ApplyTrackingNumbers = true,
                AllowCancelOrders = true,
                CompleteMarksShippedAndDelivered = true,
                NotifyCustomerAboutShipment = true,
                NotifyCustomerAboutDelivery = false,
                NotifyCustomerAboutCancellation = true,
                AddTrackingNoteForCustomer = true,
                OfferCatalog = true,
                CatalogLanguageId = 0,
                IncludeUnpublishedProducts = false,
                UnmanagedStockQuantity = 0,
                ApplyDiscountsToCatalogPrices = false,
                AllowQuantityUpdate = true,
                StockWarehouseId = 0,
                AllowPriceUpdate = true,
                UpdateOldPrice = true,
                AllowOrderAdd = false,
                OrderAddAssignToRegisteredCustomer = false,
                OrderAddPlaceholderProductId = 0,
                OrderAddReduceStock = true,
                OrderAddPublishEvents = true,
                ApiEnabled = false,
                ApiToken = string.Empty,
                ShopSourceId = 0,
                PushOrderStatus = true,
                PushPayment = true,
                PushShipments = true,
                StatusIdPending = 0,
                StatusIdProcessing = 0,
                StatusIdShipped = 0,
                StatusIdDelivered = 0,
                StatusIdComplete = 0,
                StatusIdCancelled = 0,
                DefaultCourierCode = string.Empty,
                MaxPushAttempts = 8,
                LogMode = Domain.IntegrationLogMode.All,
                LogConnectorReads = false,
                LogRetentionDays = 30,
                showDebugInfo = false,
                SerialNumber = "",
                Version = PluginLog.ReleaseVersion
            });

            //widget
            if (!_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_widgetSettings);
            }

            //register schedule task
            var syncTask =
                await _scheduleTaskService.GetTaskByTypeAsync(BaseLinkerDefaults.TaskType);
            if (syncTask is null)
            {
                await _scheduleTaskService.InsertTaskAsync(new ScheduleTask
                {
                    Name = BaseLinkerDefaults.TaskName,
                    Seconds = BaseLinkerDefaults.TaskSeconds,
                    Type = BaseLinkerDefaults.TaskType,
                    Enabled = true,
                    StopOnError = false
                });
            }

            await base.InstallAsync();
        }

        public override async Task UninstallAsync()
        {
            await InstallLocaleResources.UnInstallAsync();

            var syncTask =
                await _scheduleTaskService.GetTaskByTypeAsync(BaseLinkerDefaults.TaskType);
            if (syncTask is not null)
                await _scheduleTaskService.DeleteTaskAsync(syncTask);

            if (_widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                _widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(_widgetSettings);
            }

            await _settingService.DeleteSettingAsync<BaseLinkerSettings>();
            await _genericAttributeRepository.DeleteAsync(_ => _.Key.StartsWith("MelveVo.BaseLinker."));

            await base.UninstallAsync();
        }

        /// <summary>Execute when user update the plugin.</summary>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            // Auto update the data.
            var settingService = EngineContext.Current.Resolve<ISettingService>();
            var settings = await settingService.LoadSettingAsync<BaseLinkerSettings>();
            var needToUpdate = settings.Version < PluginLog.ReleaseVersion;
            await InstallLocaleResources.UpdateAsync(needToUpdate);
            if (needToUpdate)
            {
                settings.Version = PluginLog.ReleaseVersion;
                await settingService.SaveSettingAsync(settings, s => s.Version);
                await settingService.ClearCacheAsync();
            }

            await base.UpdateAsync(currentVersion, targetVersion);

        }
    }
}
