/*
 * Builds the view models for the BaseLinker plugin's admin screens: the configuration page model
 * and the per-order card model. PrepareConfigurationModelAsync loads the settings for a store
 * scope and copies them onto the model. It then derives flags such as whether a password is set or
 * shared, fills dropdown lists from local services and, when an API token is set, from remote API
 * calls, re-adds saved values those lists lack, and in store scope records which settings are
 * overridden. PrepareOrderCardModelAsync combines the order store's settings, the order's link
 * record and its open queue items into a card model. Apart from the injected services no state is
 * kept, so each call reloads settings and reflects the values stored at that moment.
 */
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using MelveVo.Plugin.Misc.BaseLinker.Models;
using MelveVo.Plugin.Misc.BaseLinker.Services;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services;
using Nop.Services.Attributes;
using Nop.Services.Configuration;
using Nop.Services.Helpers;
using Nop.Services.Localization;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Stores;
using System.Globalization;

namespace MelveVo.Plugin.Misc.BaseLinker.Factories
{
    /// <summary>
    /// Each public method loads its own settings on every call, so one instance can serve any
    /// number of stores or orders in turn.
    /// </summary>
    public class BaseLinkerModelFactory
    {
        private readonly IAttributeService<AddressAttribute, AddressAttributeValue> _addressAttributeService;
        private readonly IBaseLinkerApiService _apiService;
        private readonly IBaseLinkerConnectorService _connectorService;
        private readonly IBaseLinkerLogService _logService;
        private readonly IBaseLinkerRecordService _recordService;
        private readonly IDateTimeHelper _dateTimeHelper;
        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;
        private readonly IPaymentPluginManager _paymentPluginManager;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;
        private readonly IWarehouseService _warehouseService;
        /// <summary>
        /// License helper whose status, store URL and trial period end are copied onto the
        /// configuration model.
        /// </summary>
        private readonly TestDataPlugin _license;
        public BaseLinkerModelFactory(
          IAttributeService<AddressAttribute, AddressAttributeValue> addressAttributeService,
          IBaseLinkerApiService apiService,
          IBaseLinkerConnectorService connectorService,
          IBaseLinkerLogService logService,
          IBaseLinkerRecordService recordService,
          IDateTimeHelper dateTimeHelper,
          ILanguageService languageService,
          ILocalizationService localizationService,
          IPaymentPluginManager paymentPluginManager,
          ISettingService settingService,
          IStoreContext storeContext,
          IStoreService storeService,
          IWarehouseService warehouseService,
          TestDataPlugin license)
        {
            _addressAttributeService = addressAttributeService;
            _apiService = apiService;
            _connectorService = connectorService;
            _logService = logService;
            _recordService = recordService;
            _dateTimeHelper = dateTimeHelper;
            _languageService = languageService;
            _localizationService = localizationService;
            _paymentPluginManager = paymentPluginManager;
            _settingService = settingService;
            _storeContext = storeContext;
            _storeService = storeService;
            _warehouseService = warehouseService;
            _license = license;
        }

        /// <summary>
        /// The argument only fixes the enum type. False is passed to ToSelectListAsync and each
        /// item is rebuilt with just its text and value, so which value is passed never changes the
        /// list and no item comes back marked selected. Selection is left to the model's bound Id
        /// property.
        /// </summary>
        private static async Task<IList<SelectListItem>> ToSelectListItemsAsync<TEnum>(TEnum value)
          where TEnum : struct, Enum
        {
            return (await value.ToSelectListAsync(false)).Select(item => new SelectListItem(item.Text, item.Value))
              .ToList();
        }

        /// <summary>
        /// Appends a saved value the list does not offer, so the form still shows a setting whose
        /// source item is gone, for example a removed payment plugin or an API list that could not
        /// be fetched. Blank values and the literal "Select" are skipped, and matching is
        /// case-insensitive. Example: with values "0" and "5" in the list, "7" is appended, while
        /// "5" or "0" leaves the list unchanged.
        /// </summary>
        private static void AddSelectItemIfMissing(IList<SelectListItem> list, string value, string text)
        {
            if (string.IsNullOrWhiteSpace(value) || value == "Select" || list.Any(item => string.Equals(item.Value, value, StringComparison.InvariantCultureIgnoreCase)))
                return;
            list.Add(new SelectListItem(text, value));
        }

        /// <summary>
        /// Returns the store URL with exactly one trailing slash added when missing, so the
        /// connector paths can be appended directly. A URL already ending in '/' is kept as is. A
        /// null store or a null Url gives "/", because the empty string does not end with '/'.
        /// </summary>
        private static string GetStoreRootUrl(Store store)
        {
            string url = store?.Url ?? string.Empty;
            return !url.EndsWith('/') ? url + "/" : url;
        }

        /// <summary>
        /// A storeScope of zero or less means the all-stores configuration; a positive value is the
        /// id of the store being edited.
        /// </summary>
        public virtual async Task<ConfigurationModel> PrepareConfigurationModelAsync(int storeScope)
        {
            // Settings for the requested scope feed almost every model field.
            BaseLinkerSettings settings = await _settingService.LoadSettingAsync<BaseLinkerSettings>(storeScope);
            // effectiveSettings is always the store 0 value set. Log retention, debug info and
            // serial number are read from it, so these three show the global values even while a
            // single store is being edited. In global scope it is the same object as settings.
            BaseLinkerSettings effectiveSettings = storeScope <= 0 ? settings : await _settingService.LoadSettingAsync<BaseLinkerSettings>(0);
            // Connector URLs use the current store in global scope and the selected store
            // otherwise. If no store comes back, GetStoreRootUrl still yields "/", so the URLs
            // reduce to the bare connector paths.
            Store targetStore = storeScope <= 0 ? await _storeContext.GetCurrentStoreAsync() : await _storeService.GetStoreByIdAsync(storeScope);
            string storeRootUrl = GetStoreRootUrl(targetStore);
            IList<Store> stores = await _storeService.GetAllStoresAsync();
            // Resource text reused as the label of the "0" entry in both the address attribute
            // list and the shop list.
            string customValueText = await _localizationService.GetResourceAsync("Plugins.Misc.BaseLinker.Admin.Custom");
            // The communication password and the API token are never copied to the model; only
            // HasPassword and HasApiToken expose whether they are set. For
            // SelectedExportOrderStatusIds each stored entry is parsed as an invariant integer,
            // and anything that is not a positive integer is dropped, so entries "10", "abc" and
            // "-1" give [10]. Enum settings are cast to int ids for their dropdowns.
            ConfigurationModel model = new ConfigurationModel()
            {
                ActiveStoreScopeConfiguration = storeScope,
                Enabled = settings.Enabled,
                ConnectorUrl = storeRootUrl + BaseLinkerDefaults.ConnectorPath,
                ConnectorPhpUrl = storeRootUrl + BaseLinkerDefaults.ConnectorPhpPath,
                HasPassword = !string.IsNullOrWhiteSpace(settings.CommunicationPassword),
                ExportOrdersOfAllStores = settings.ExportOrdersOfAllStores,
                TestMode = settings.TestMode,
                OfferOrders = settings.OfferOrders,
                SelectedExportOrderStatusIds = Services.BaseLinkerOrderExportService.SplitList(settings.ExportOrderStatusIds).Select(value => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int result) ? result : 0).Where(id => id > 0).ToList(),
                ExportFromDateUtc = settings.ExportFromDateUtc,
                TreatCodAsPaid = settings.TreatCodAsPaid,
                SelectedCodPaymentMethods = Services.BaseLinkerOrderExportService.SplitList(settings.CodPaymentMethodSystemNames),
                ExcludeBaseLinkerOrders = settings.ExcludeBaseLinkerOrders,
                ExportAmountsInOrderCurrency = settings.ExportAmountsInOrderCurrency,
                AdjustmentModeId = (int)settings.AdjustmentMode,
                AppendAttributesToItemName = settings.AppendAttributesToItemName,
                WantInvoiceModeId = (int)settings.WantInvoiceMode,
                NipAddressAttributeId = settings.NipAddressAttributeId,
                IncludeCheckoutAttributesInComments = settings.IncludeCheckoutAttributesInComments,
                PickupPointAttributeKeys = settings.PickupPointAttributeKeys,
                ApplyStatusUpdates = settings.ApplyStatusUpdates,
                ApplyPaidUpdates = settings.ApplyPaidUpdates,
                ApplyTrackingNumbers = settings.ApplyTrackingNumbers,
                AllowCancelOrders = settings.AllowCancelOrders,
                CompleteMarksShippedAndDelivered = settings.CompleteMarksShippedAndDelivered,
                NotifyCustomerAboutShipment = settings.NotifyCustomerAboutShipment,
                NotifyCustomerAboutDelivery = settings.NotifyCustomerAboutDelivery,
                NotifyCustomerAboutCancellation = settings.NotifyCustomerAboutCancellation,
                AddTrackingNoteForCustomer = settings.AddTrackingNoteForCustomer,
                OfferCatalog = settings.OfferCatalog,
                CatalogLanguageId = settings.CatalogLanguageId,
                IncludeUnpublishedProducts = settings.IncludeUnpublishedProducts,
                UnmanagedStockQuantity = settings.UnmanagedStockQuantity,
                ApplyDiscountsToCatalogPrices = settings.ApplyDiscountsToCatalogPrices,
                AllowQuantityUpdate = settings.AllowQuantityUpdate,
                StockWarehouseId = settings.StockWarehouseId,
                AllowPriceUpdate = settings.AllowPriceUpdate,
                UpdateOldPrice = settings.UpdateOldPrice,
                AllowOrderAdd = settings.AllowOrderAdd,
                OrderAddAssignToRegisteredCustomer = settings.OrderAddAssignToRegisteredCustomer,
                OrderAddPlaceholderProductId = settings.OrderAddPlaceholderProductId,
                OrderAddReduceStock = settings.OrderAddReduceStock,
                OrderAddPublishEvents = settings.OrderAddPublishEvents,
                ApiEnabled = settings.ApiEnabled,
                HasApiToken = !string.IsNullOrWhiteSpace(settings.ApiToken),
                ShopSourceId = settings.ShopSourceId,
                PushOrderStatus = settings.PushOrderStatus,
                PushPayment = settings.PushPayment,
                PushShipments = settings.PushShipments,
                StatusIdPending = settings.StatusIdPending,
                StatusIdProcessing = settings.StatusIdProcessing,
                StatusIdShipped = settings.StatusIdShipped,
                StatusIdDelivered = settings.StatusIdDelivered,
                StatusIdComplete = settings.StatusIdComplete,
                StatusIdCancelled = settings.StatusIdCancelled,
                DefaultCourierCode = settings.DefaultCourierCode,
                MaxPushAttempts = settings.MaxPushAttempts,
                LogModeId = (int)settings.LogMode,
                LogConnectorReads = settings.LogConnectorReads,
                LogRetentionDays = effectiveSettings.LogRetentionDays,
                showDebugInfo = effectiveSettings.showDebugInfo,
                SerialNumber = effectiveSettings.SerialNumber,
                LicenseStatus = await _license.GetLicenseStatusAsync(),
                StoreUrl = await _license.GetStoreUrlAsync(),
                TrialPeriodEnd = _license.GetTrialPeriodEnd()
            };
            // Counts how many stores resolve to the same trimmed password, compared
            // case-sensitively, so " abc" matches "abc" but "ABC" does not. The scope's own store
            // reuses the settings already loaded and counts itself. A count above 1 therefore
            // means at least two stores share it. Example: three stores, two of them with the same
            // password, give 2, so SamePassword is true. In global scope no store id is 0, so
            // every store's settings are loaded.
            if (model.HasPassword)
            {
                int storesWithPassword = 0;
                foreach (Store store in stores)
                {
                    BaseLinkerSettings baseLinkerSettings = store.Id == storeScope ? settings : await _settingService.LoadSettingAsync<BaseLinkerSettings>(store.Id);
                    if (string.Equals(baseLinkerSettings.CommunicationPassword?.Trim(), settings.CommunicationPassword?.Trim(), StringComparison.Ordinal))
                        ++storesWithPassword;
                }
                model.SamePassword = storesWithPassword > 1;
            }
            // In global scope each store's last connector call is taken, stores with none are
            // filtered out and the most recent by When wins. When no store has a call the result
            // stays null. In store scope only that store is asked.
            var lastCall = storeScope <= 0 ? stores.Select(item => _connectorService.GetLastCall(item.Id)).Where(call => call.HasValue).OrderByDescending(call => call.Value.When).FirstOrDefault() : _connectorService.GetLastCall(storeScope);
            if (lastCall.HasValue)
            {
                // The stored time is UTC. It is converted to the admin's time zone and printed in
                // a fixed pattern as argument {0}, with the action as argument {1}, of the
                // localized resource.
                DateTime date = await _dateTimeHelper.ConvertToUserTimeAsync(lastCall.Value.When, DateTimeKind.Utc);
                model.LastCall = string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.BaseLinker.Admin.Message.LastCall"), date.ToString("yyyy-MM-dd HH:mm:ss"), lastCall.Value.Action);
            }
            // OrderStatus.Pending only picks the enum type; the full list of order statuses is
            // produced regardless of the value.
            model.AvailableOrderStatuses = await ToSelectListItemsAsync(OrderStatus.Pending);
            model.AvailableAdjustmentModes = await ToSelectListItemsAsync(settings.AdjustmentMode);
            model.AvailableWantInvoiceModes = await ToSelectListItemsAsync(settings.WantInvoiceMode);
            model.AvailableLogModes = await ToSelectListItemsAsync(settings.LogMode);
            // Every loaded payment plugin is offered, keyed by system name, which is the form the
            // COD setting stores.
            foreach (IPaymentMethod paymentMethod in await _paymentPluginManager.LoadAllPluginsAsync())
                model.AvailablePaymentMethods.Add(new SelectListItem(paymentMethod.PluginDescriptor.FriendlyName, paymentMethod.PluginDescriptor.SystemName));
            // Saved COD methods whose plugin is not loaded stay visible, labelled with their
            // system name because no friendly name is available.
            foreach (string codPaymentMethod in model.SelectedCodPaymentMethods)
                AddSelectItemIfMissing(model.AvailablePaymentMethods, codPaymentMethod, codPaymentMethod);
            // The "0" entry comes first, so a saved id of 0 is already present and
            // AddSelectItemIfMissing adds nothing for it.
            model.AvailableAddressAttributes.Add(new SelectListItem(customValueText, "0"));
            foreach (AddressAttribute addressAttribute in await _addressAttributeService.GetAllAttributesAsync())
                model.AvailableAddressAttributes.Add(new SelectListItem(addressAttribute.Name, addressAttribute.Id.ToString(CultureInfo.InvariantCulture)));
            // A saved attribute id that no longer exists is re-added with its number as label, so
            // saving the form does not silently change it.
            string nipAddressAttributeId = settings.NipAddressAttributeId.ToString(CultureInfo.InvariantCulture);
            AddSelectItemIfMissing(model.AvailableAddressAttributes, nipAddressAttributeId, nipAddressAttributeId);
            // "0" is the no-language choice. True is passed to GetAllLanguagesAsync, which in
            // nopCommerce includes hidden languages.
            model.AvailableLanguages.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.Misc.BaseLinker.Admin.NoLanguage"), "0"));
            foreach (Language language in await _languageService.GetAllLanguagesAsync(true))
                model.AvailableLanguages.Add(new SelectListItem(language.Name, language.Id.ToString(CultureInfo.InvariantCulture)));
            // "0" is the no-warehouse choice, followed by every warehouse keyed by its id.
            model.AvailableWarehouses.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.Misc.BaseLinker.Admin.NoWarehouse"), "0"));
            foreach (Warehouse warehouse in await _warehouseService.GetAllWarehousesAsync())
                model.AvailableWarehouses.Add(new SelectListItem(warehouse.Name, warehouse.Id.ToString(CultureInfo.InvariantCulture)));
            // Collects error messages from both API calls so one combined message can be shown.
            // The "0" placeholders are added before the token check, so both lists exist even
            // without API access.
            List<string> apiErrors = new List<string>();
            model.AvailableShops.Add(new SelectListItem(customValueText, "0"));
            model.AvailableBaseLinkerStatuses.Add(new SelectListItem(await _localizationService.GetResourceAsync("Plugins.Misc.BaseLinker.Admin.NoStatus"), "0"));
            if (model.HasApiToken)
            {
                // Each shop entry deconstructs into its id as the key and its name as the value.
                // Entries are sorted by name and labelled "name (id)". An error message is
                // recorded, but any shops that did come back are still listed.
                var (shops, shopsError) = await _apiService.GetShopSourcesAsync(settings);
                if (!string.IsNullOrEmpty(shopsError))
                    apiErrors.Add(shopsError);
                foreach (var (shopSourceId, shopName) in shops.OrderBy(item => item.Value))
                {
                    model.AvailableShops.Add(new SelectListItem(shopName + " (" + shopSourceId.ToString(CultureInfo.InvariantCulture) + ")", shopSourceId.ToString(CultureInfo.InvariantCulture)));
                }
                // Remote order statuses are added in the order the API returns them, keyed by
                // their numeric id.
                var (statuses, statusesError) = await _apiService.GetOrderStatusesAsync(settings);
                if (!string.IsNullOrEmpty(statusesError))
                    apiErrors.Add(statusesError);
                foreach (ApiOrderStatus status in statuses)
                    model.AvailableBaseLinkerStatuses.Add(new SelectListItem(status.Name, status.Id.ToString(CultureInfo.InvariantCulture)));
            }
            // Keeps the saved shop id selectable when the API list lacks it, because there is no
            // token, the call failed or the shop is gone. The fallback label is built from the id.
            // An id of 0 adds nothing because the "0" placeholder exists.
            AddSelectItemIfMissing(model.AvailableShops, settings.ShopSourceId.ToString(CultureInfo.InvariantCulture), string.Format("Sprzedawca #{0} (BaseLinker)", settings.ShopSourceId));
            // Each of the six status mappings is checked. Duplicates collapse, because the second
            // call finds the item the first one added. Example: saved ids 0, 12, 12, 15, 0 and 0
            // add only "12" and "15".
            foreach (int statusId in new[]
            {
                settings.StatusIdPending,
                settings.StatusIdProcessing,
                settings.StatusIdShipped,
                settings.StatusIdDelivered,
                settings.StatusIdComplete,
                settings.StatusIdCancelled
            })
            {
                AddSelectItemIfMissing(model.AvailableBaseLinkerStatuses, statusId.ToString(CultureInfo.InvariantCulture), string.Format("Status #{0} (BaseLinker)", statusId));
            }
            // Distinct drops repeated messages, so one error returned by both calls appears once
            // in the combined text.
            if (apiErrors.Any())
                model.ApiListsError = string.Format(await _localizationService.GetResourceAsync("Plugins.Misc.BaseLinker.Admin.ApiListsError"), string.Join(", ", apiErrors.Distinct()));
            (int Pending, int Failed) queueCounts = await _recordService.CountQueueItemsAsync(storeScope <= 0 ? null : storeScope);
            model.QueuePending = queueCounts.Pending;
            model.QueueFailed = queueCounts.Failed;
            // Override flags are filled only in store scope. Each SettingExistsAsync call reports
            // whether that property has its own stored value for the store, which drives the
            // per-field override checkboxes. Enum properties map to the matching ...Id flags.
            if (storeScope > 0)
            {
                model.Enabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.Enabled, storeScope);
                model.CommunicationPassword_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.CommunicationPassword, storeScope);
                model.ExportOrdersOfAllStores_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.ExportOrdersOfAllStores, storeScope);
                model.TestMode_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.TestMode, storeScope);
                model.OfferOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.OfferOrders, storeScope);
                model.ExportOrderStatusIds_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.ExportOrderStatusIds, storeScope);
                model.ExportFromDateUtc_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.ExportFromDateUtc, storeScope);
                model.TreatCodAsPaid_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.TreatCodAsPaid, storeScope);
                model.CodPaymentMethodSystemNames_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.CodPaymentMethodSystemNames, storeScope);
                model.ExcludeBaseLinkerOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.ExcludeBaseLinkerOrders, storeScope);
                model.ExportAmountsInOrderCurrency_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.ExportAmountsInOrderCurrency, storeScope);
                model.AdjustmentModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.AdjustmentMode, storeScope);
                model.AppendAttributesToItemName_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.AppendAttributesToItemName, storeScope);
                model.WantInvoiceModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.WantInvoiceMode, storeScope);
                model.NipAddressAttributeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.NipAddressAttributeId, storeScope);
                model.IncludeCheckoutAttributesInComments_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.IncludeCheckoutAttributesInComments, storeScope);
                model.PickupPointAttributeKeys_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.PickupPointAttributeKeys, storeScope);
                model.ApplyStatusUpdates_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.ApplyStatusUpdates, storeScope);
                model.ApplyPaidUpdates_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.ApplyPaidUpdates, storeScope);
                model.ApplyTrackingNumbers_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.ApplyTrackingNumbers, storeScope);
                model.AllowCancelOrders_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.AllowCancelOrders, storeScope);
                model.CompleteMarksShippedAndDelivered_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.CompleteMarksShippedAndDelivered, storeScope);
                model.NotifyCustomerAboutShipment_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.NotifyCustomerAboutShipment, storeScope);
                model.NotifyCustomerAboutDelivery_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.NotifyCustomerAboutDelivery, storeScope);
                model.NotifyCustomerAboutCancellation_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.NotifyCustomerAboutCancellation, storeScope);
                model.AddTrackingNoteForCustomer_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.AddTrackingNoteForCustomer, storeScope);
                model.OfferCatalog_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.OfferCatalog, storeScope);
                model.CatalogLanguageId_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.CatalogLanguageId, storeScope);
                model.IncludeUnpublishedProducts_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.IncludeUnpublishedProducts, storeScope);
                model.UnmanagedStockQuantity_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.UnmanagedStockQuantity, storeScope);
                model.ApplyDiscountsToCatalogPrices_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.ApplyDiscountsToCatalogPrices, storeScope);
                model.AllowQuantityUpdate_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.AllowQuantityUpdate, storeScope);
                model.StockWarehouseId_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.StockWarehouseId, storeScope);
                model.AllowPriceUpdate_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.AllowPriceUpdate, storeScope);
                model.UpdateOldPrice_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.UpdateOldPrice, storeScope);
                model.AllowOrderAdd_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.AllowOrderAdd, storeScope);
                model.OrderAddAssignToRegisteredCustomer_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.OrderAddAssignToRegisteredCustomer, storeScope);
                model.OrderAddPlaceholderProductId_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.OrderAddPlaceholderProductId, storeScope);
                model.OrderAddReduceStock_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.OrderAddReduceStock, storeScope);
                model.OrderAddPublishEvents_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.OrderAddPublishEvents, storeScope);
                model.ApiEnabled_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.ApiEnabled, storeScope);
                model.ApiToken_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.ApiToken, storeScope);
                model.ShopSourceId_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.ShopSourceId, storeScope);
                model.PushOrderStatus_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.PushOrderStatus, storeScope);
                model.PushPayment_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.PushPayment, storeScope);
                model.PushShipments_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.PushShipments, storeScope);
                model.StatusIdPending_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.StatusIdPending, storeScope);
                model.StatusIdProcessing_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.StatusIdProcessing, storeScope);
                model.StatusIdShipped_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.StatusIdShipped, storeScope);
                model.StatusIdDelivered_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.StatusIdDelivered, storeScope);
                model.StatusIdComplete_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.StatusIdComplete, storeScope);
                model.StatusIdCancelled_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.StatusIdCancelled, storeScope);
                model.DefaultCourierCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.DefaultCourierCode, storeScope);
                model.MaxPushAttempts_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.MaxPushAttempts, storeScope);
                model.LogModeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.LogMode, storeScope);
                model.LogConnectorReads_OverrideForStore = await _settingService.SettingExistsAsync(settings, entity => entity.LogConnectorReads, storeScope);
            }
            // Returned model holds no secret values, only the flags derived from them.
            return model;
        }

        /// <summary>
        /// Settings come from the order's own store, not the admin's current store. Null is
        /// returned when the plugin is disabled there and the order has no link, so an order that
        /// was already linked keeps its card after the plugin is disabled.
        /// </summary>
        public virtual async Task<BaseLinkerOrderCardModel> PrepareOrderCardModelAsync(Order order, bool canEdit, bool canViewLog)
        {
            // Throws before any lookup, because the order's StoreId and Id drive every query
            // below.
            ArgumentNullException.ThrowIfNull(order);
            BaseLinkerSettings settings = await _settingService.LoadSettingAsync<BaseLinkerSettings>(order.StoreId);
            BaseLinkerOrderLink link = await _recordService.GetLinkByOrderIdAsync(order.Id);
            if (!settings.Enabled && link == null)
                return null;
            BaseLinkerOrderCardModel model = new BaseLinkerOrderCardModel();
            model.OrderId = order.Id;
            model.HasLink = link != null;
            model.IsEnabled = settings.Enabled;
            model.IsTestMode = settings.TestMode;
            model.IsApiActive = _apiService.IsApiActive(settings);
            model.CanEdit = canEdit;
            model.CanViewLog = canViewLog;
            // The log count is queried only when the caller may view the log; otherwise it stays 0
            // and no lookup is made.
            model.LogCount = !canViewLog ? 0 : await _logService.CountByOrderAsync(order.Id);
            // Link fields stay at their defaults when the order has never been exported or
            // imported.
            if (link != null)
            {
                // True only for orders imported into the shop; any other link direction counts as
                // not imported.
                model.IsImported = link.Direction == OrderLinkDirection.Imported;
                model.BaseLinkerOrderId = link.BaseLinkerOrderId;
                model.MarketplaceName = link.MarketplaceName;
                model.MarketplaceAccount = link.MarketplaceAccount;
                model.ClientLogin = link.ClientLogin;
                // Stored timestamps are UTC and converted to the admin's time zone. A missing
                // value stays null rather than becoming a default date.
                model.FirstExportedOn = link.FirstExportedOnUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(link.FirstExportedOnUtc.Value, DateTimeKind.Utc)
                    : null;
                model.LastExportedOn = link.LastExportedOnUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(link.LastExportedOnUtc.Value, DateTimeKind.Utc)
                    : null;
                model.ExportCount = link.ExportCount;
                model.LastUpdateType = link.LastUpdateType;
                model.LastUpdateValue = link.LastUpdateValue;
                model.LastUpdateOn = link.LastUpdateOnUtc.HasValue
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(link.LastUpdateOnUtc.Value, DateTimeKind.Utc)
                    : null;
                model.CourierName = link.CourierName;
                model.TrackingUrl = link.TrackingUrl;
                // Tracking numbers are stored one per line. Splitting on CR and LF with empty
                // entries removed and entries trimmed turns "A\r\nB\n\n C" into ["A", "B", "C"],
                // and a null value gives an empty list.
                model.TrackingNumbers = (link.TrackingNumbers ?? string.Empty).Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
            }
            // Only items that still need attention, Pending or Failed, are shown; items in any
            // other status are skipped.
            IList<BaseLinkerQueueItem> queueItems = await _recordService.GetQueueItemsByOrderIdAsync(order.Id);
            foreach (BaseLinkerQueueItem item in queueItems.Where(queueItem => queueItem.Status == QueueStatus.Pending || queueItem.Status == QueueStatus.Failed))
            {
                BaseLinkerQueueItemModel itemModel = new BaseLinkerQueueItemModel();
                itemModel.Id = item.Id;
                // The action and status are shown as localized enum names, while StatusId keeps
                // the raw value for the view.
                itemModel.Action = await _localizationService.GetLocalizedEnumAsync<QueueAction>(item.Action);
                itemModel.StatusId = item.StatusId;
                itemModel.Status = await _localizationService.GetLocalizedEnumAsync<QueueStatus>(item.Status);
                itemModel.Attempts = item.Attempts;
                itemModel.LastError = item.LastError;
                // The next attempt time is shown only for pending items, converted from UTC.
                // Failed items get null, so the view shows no date for them.
                itemModel.NextAttemptOn = item.Status == QueueStatus.Pending
                    ? await _dateTimeHelper.ConvertToUserTimeAsync(item.NextAttemptOnUtc, DateTimeKind.Utc)
                    : null;
                model.QueueItems.Add(itemModel);
            }
            return model;
        }
    }
}
