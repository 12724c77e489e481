/*
 * Serves the plugin's admin settings page in nopCommerce. The GET Configure action builds the
 * model through the model factory and shows licence notices. The POST actions write the form back
 * through ApplySettings, which copies the form onto the stored settings, normalizes ids, lists and
 * strings, and saves each value globally or for the active store scope. Several POST variants
 * share the Configure action name and are told apart by the submit button present in the form;
 * they save or clear the API cache before ReloadListsCoreAsync tests the connection with freshly
 * loaded settings. The other actions answer AJAX calls with JSON (self test, manual queue run),
 * return the log file, or do maintenance such as restoring locale resources, clearing the log and
 * extending a trial, then redirect back to Configure.
 */
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using MelveVo.Plugin.Misc.BaseLinker.Factories;
using MelveVo.Plugin.Misc.BaseLinker.Logger;
using MelveVo.Plugin.Misc.BaseLinker.Models;
using MelveVo.Plugin.Misc.BaseLinker.Services;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Stores;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc.Filters;

namespace MelveVo.Plugin.Misc.BaseLinker.Controllers
{
    /// <summary>
    /// Every public action carries the manage-settings permission check, so each new action added
    /// here needs the same attribute to stay behind it.
    /// </summary>
    public class BaseLinkerSettingsController : BaseAdminController
    {

        // BaseLinker
        private readonly BaseLinkerModelFactory _modelFactory;
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly IBaseLinkerApiService _apiService;
        private readonly IBaseLinkerConnectorService _connectorService;
        private readonly ILocalizationService _localizationService;
        private readonly INopFileProvider _fileProvider;
        private readonly INotificationService _notificationService;

        /// <summary>
        /// Drives the registration refresh after a save, the licence notices on the configure page
        /// and trial renewal.
        /// </summary>
        private readonly TestDataPlugin _license;

        // nopCommerce
        private readonly ISettingService _settingService;
        /// <summary>
        /// Used only to drop the cached dictionary of all settings after a save.
        /// </summary>
        private readonly IStaticCacheManager _staticCacheManager;
        /// <summary>
        /// Supplies the active store scope that decides whether values are read and written
        /// globally (0) or for one store.
        /// </summary>
        private readonly IStoreContext _storeContext;
        private readonly IStoreService _storeService;

        public BaseLinkerSettingsController(BaseLinkerModelFactory modelFactory,
                                            ZENDATRALogger zendatraLogger,
                                            IBaseLinkerApiService apiService,
                                            IBaseLinkerConnectorService connectorService,
                                            ILocalizationService localizationService,
                                            INopFileProvider fileProvider,
                                            INotificationService notificationService,
                                            ISettingService settingService,
                                            IStaticCacheManager staticCacheManager,
                                            IStoreContext storeContext,
                                            IStoreService storeService,
                                            TestDataPlugin license)
        {
            _modelFactory = modelFactory;
            _zendatraLogger = zendatraLogger;
            _apiService = apiService;
            _connectorService = connectorService;
            _localizationService = localizationService;
            _fileProvider = fileProvider;
            _notificationService = notificationService;

            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _storeContext = storeContext;
            _storeService = storeService;
            _license = license;
        }

        /// <summary>
        /// The view name is appended without a separator, so ViewsPath must already end with one.
        /// </summary>
        private static string BuildViewPath(string viewName)
            => BaseLinkerDefaults.ViewsPath + viewName;

        /// <summary>
        /// Every form-handling action ends here so the browser lands on the GET page and a refresh
        /// does not post the form again.
        /// </summary>
        private IActionResult RedirectToConfigureView()
            => RedirectToAction("Configure", "BaseLinkerSettings", new { area = AreaNames.ADMIN });

        /// <summary>
        /// Turns a posted numeric id into an enum value, falling back when the id is not a defined
        /// member; for an enum defining 0 to 3, id 2 yields that member and id 99 yields the
        /// fallback.
        /// </summary>
        private static T ParseEnumById<T>(int id, T fallback) where T : struct, Enum
            => Enum.IsDefined(typeof(T), id) ? (T)(object)id : fallback;

        /// <summary>
        /// Copies the posted model onto the settings of the given scope, saves each value, clears
        /// the settings caches once, and returns true only when a non-blank API token different
        /// from the stored one was entered.
        /// </summary>
        private async Task<bool> ApplySettings(ConfigurationModel model, int storeScope)
        {
            var settings = await _settingService.LoadSettingAsync<BaseLinkerSettings>(storeScope);

            settings.Enabled = model.Enabled;

            // Both sides are trimmed and compared ordinally, so extra spaces around the same
            // password are not a change, and a blank entry never counts as one.
            var oldPassword = settings.CommunicationPassword?.Trim();
            var newPassword = model.CommunicationPassword?.Trim();
            var communicationPasswordChanged = !string.IsNullOrWhiteSpace(newPassword) &&
                !string.Equals(newPassword, oldPassword, StringComparison.Ordinal);

            // A blank password field keeps the stored password, which lets the form leave the
            // secret empty without erasing it.
            if (!string.IsNullOrWhiteSpace(model.CommunicationPassword))
                settings.CommunicationPassword = model.CommunicationPassword.Trim();

            // Same rule as the password: the token counts as changed only when a non-blank value
            // differs from the stored one after trimming.
            var oldToken = settings.ApiToken?.Trim();
            var newToken = model.ApiToken?.Trim();
            var apiTokenChanged = !string.IsNullOrWhiteSpace(newToken) &&
                !string.Equals(newToken, oldToken, StringComparison.Ordinal);

            // A blank token field leaves the saved token untouched.
            if (!string.IsNullOrWhiteSpace(model.ApiToken))
                settings.ApiToken = model.ApiToken.Trim();

            settings.ExportOrdersOfAllStores = model.ExportOrdersOfAllStores;
            settings.TestMode = model.TestMode;
            settings.OfferOrders = model.OfferOrders;
            // Zero and negative ids are dropped and duplicates collapse, keeping first-seen order;
            // the selection 3, 0, 3, 5 is stored as "3,5", and no selection stores an empty
            // string.
            settings.ExportOrderStatusIds = string.Join(
                ",",
                (model.SelectedExportOrderStatusIds ?? new List<int>())
                    .Where(id => id > 0)
                    .Distinct());
            settings.ExportFromDateUtc = model.ExportFromDateUtc;
            settings.TreatCodAsPaid = model.TreatCodAsPaid;
            // Blank names are dropped and the rest trimmed, then duplicates removed ignoring case;
            // the selection " COD ", "cod", "" becomes "COD", the first spelling seen.
            settings.CodPaymentMethodSystemNames = string.Join(
                ",",
                (model.SelectedCodPaymentMethods ?? new List<string>())
                .Where(systemName => !string.IsNullOrWhiteSpace(systemName))
                .Select(systemName => systemName.Trim())
                .Distinct(StringComparer.InvariantCultureIgnoreCase));
            settings.ExcludeBaseLinkerOrders = model.ExcludeBaseLinkerOrders;
            settings.ExportAmountsInOrderCurrency = model.ExportAmountsInOrderCurrency;
            // Unknown ids fall back to distributing the adjustment over items, so a tampered or
            // stale form value cannot store an undefined mode.
            settings.AdjustmentMode = ParseEnumById(model.AdjustmentModeId, OrderAdjustmentMode.DistributeOverItems);
            settings.AppendAttributesToItemName = model.AppendAttributesToItemName;
            settings.WantInvoiceMode = ParseEnumById(model.WantInvoiceModeId, WantInvoiceMode.CompanyOrVatNumber);
            // Negative ids are raised to 0 here and in the other Math.Max lines below; positive
            // values are stored as entered.
            settings.NipAddressAttributeId = Math.Max(0, model.NipAddressAttributeId);
            settings.IncludeCheckoutAttributesInComments = model.IncludeCheckoutAttributesInComments;
            // A missing value is stored as an empty string rather than null.
            settings.PickupPointAttributeKeys = model.PickupPointAttributeKeys?.Trim() ?? string.Empty;
            settings.ApplyStatusUpdates = model.ApplyStatusUpdates;
            settings.ApplyPaidUpdates = model.ApplyPaidUpdates;
            settings.ApplyTrackingNumbers = model.ApplyTrackingNumbers;
            settings.AllowCancelOrders = model.AllowCancelOrders;
            settings.CompleteMarksShippedAndDelivered = model.CompleteMarksShippedAndDelivered;
            settings.NotifyCustomerAboutShipment = model.NotifyCustomerAboutShipment;
            settings.NotifyCustomerAboutDelivery = model.NotifyCustomerAboutDelivery;
            settings.NotifyCustomerAboutCancellation = model.NotifyCustomerAboutCancellation;
            settings.AddTrackingNoteForCustomer = model.AddTrackingNoteForCustomer;
            settings.OfferCatalog = model.OfferCatalog;
            settings.CatalogLanguageId = Math.Max(0, model.CatalogLanguageId);
            settings.IncludeUnpublishedProducts = model.IncludeUnpublishedProducts;
            settings.UnmanagedStockQuantity = Math.Max(0, model.UnmanagedStockQuantity);
            settings.ApplyDiscountsToCatalogPrices = model.ApplyDiscountsToCatalogPrices;
            settings.AllowQuantityUpdate = model.AllowQuantityUpdate;
            settings.StockWarehouseId = Math.Max(0, model.StockWarehouseId);
            settings.AllowPriceUpdate = model.AllowPriceUpdate;
            settings.UpdateOldPrice = model.UpdateOldPrice;
            settings.AllowOrderAdd = model.AllowOrderAdd;
            settings.OrderAddAssignToRegisteredCustomer = model.OrderAddAssignToRegisteredCustomer;
            settings.OrderAddPlaceholderProductId = Math.Max(0, model.OrderAddPlaceholderProductId);
            settings.OrderAddReduceStock = model.OrderAddReduceStock;
            settings.OrderAddPublishEvents = model.OrderAddPublishEvents;
            settings.ApiEnabled = model.ApiEnabled;
            settings.ShopSourceId = Math.Max(0, model.ShopSourceId);
            settings.PushOrderStatus = model.PushOrderStatus;
            settings.PushPayment = model.PushPayment;
            settings.PushShipments = model.PushShipments;
            settings.StatusIdPending = Math.Max(0, model.StatusIdPending);
            settings.StatusIdProcessing = Math.Max(0, model.StatusIdProcessing);
            settings.StatusIdShipped = Math.Max(0, model.StatusIdShipped);
            settings.StatusIdDelivered = Math.Max(0, model.StatusIdDelivered);
            settings.StatusIdComplete = Math.Max(0, model.StatusIdComplete);
            settings.StatusIdCancelled = Math.Max(0, model.StatusIdCancelled);
            // The code is trimmed and then cut to the configured maximum length, so an overlong
            // entry is shortened rather than rejected.
            settings.DefaultCourierCode = CommonHelper.EnsureMaximumLength(model.DefaultCourierCode?.Trim() ?? string.Empty, BaseLinkerDefaults.MaxCourierCodeLength);
            // Keeps the attempt count between 1 and 100; a posted 0 is saved as 1 and 250 as 100.
            settings.MaxPushAttempts = Math.Clamp(model.MaxPushAttempts, 1, 100);
            // An undefined log mode id falls back to logging everything.
            settings.LogMode = ParseEnumById(model.LogModeId, IntegrationLogMode.All);
            settings.LogConnectorReads = model.LogConnectorReads;
            settings.LogRetentionDays = Math.Max(0, model.LogRetentionDays);
            settings.showDebugInfo = model.showDebugInfo;
            // Trimmed before saving; the registration refresh in the POST action runs after this
            // value is persisted.
            settings.SerialNumber = model.SerialNumber?.Trim() ?? string.Empty;

            // These three values are always written with store id 0, so they stay global whatever
            // scope the admin is editing; the trailing false defers cache clearing to the single
            // clear at the end of the method.
            await _settingService.SaveSettingAsync(settings, x => x.LogRetentionDays, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(settings, x => x.SerialNumber, 0, false);

            // In nopCommerce this call writes the value for the scope when the scope is 0 or the
            // override flag is set, and deletes the store-level value otherwise, so the store
            // falls back to the default; all following calls follow that rule.
            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.Enabled, model.Enabled_OverrideForStore, storeScope, false);

            // In store scope a newly entered password forces the override on; otherwise the
            // unticked override would delete the store value and the new password would be lost.
            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.CommunicationPassword,
                model.CommunicationPassword_OverrideForStore || (storeScope > 0 && communicationPasswordChanged),
                storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.ExportOrdersOfAllStores, model.ExportOrdersOfAllStores_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.TestMode, model.TestMode_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.OfferOrders, model.OfferOrders_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.ExportOrderStatusIds, model.ExportOrderStatusIds_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.ExportFromDateUtc, model.ExportFromDateUtc_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.TreatCodAsPaid, model.TreatCodAsPaid_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.CodPaymentMethodSystemNames, model.CodPaymentMethodSystemNames_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.ExcludeBaseLinkerOrders, model.ExcludeBaseLinkerOrders_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.ExportAmountsInOrderCurrency, model.ExportAmountsInOrderCurrency_OverrideForStore, storeScope, false);

            // The override flags for enum settings come from the model's id-based properties,
            // matching the id fields the form posts.
            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.AdjustmentMode, model.AdjustmentModeId_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.AppendAttributesToItemName, model.AppendAttributesToItemName_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.WantInvoiceMode, model.WantInvoiceModeId_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.NipAddressAttributeId, model.NipAddressAttributeId_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.IncludeCheckoutAttributesInComments, model.IncludeCheckoutAttributesInComments_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.PickupPointAttributeKeys, model.PickupPointAttributeKeys_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.ApplyStatusUpdates, model.ApplyStatusUpdates_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.ApplyPaidUpdates, model.ApplyPaidUpdates_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.ApplyTrackingNumbers, model.ApplyTrackingNumbers_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.AllowCancelOrders, model.AllowCancelOrders_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.CompleteMarksShippedAndDelivered, model.CompleteMarksShippedAndDelivered_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.NotifyCustomerAboutShipment, model.NotifyCustomerAboutShipment_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.NotifyCustomerAboutDelivery, model.NotifyCustomerAboutDelivery_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.NotifyCustomerAboutCancellation, model.NotifyCustomerAboutCancellation_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.AddTrackingNoteForCustomer, model.AddTrackingNoteForCustomer_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.OfferCatalog, model.OfferCatalog_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.CatalogLanguageId, model.CatalogLanguageId_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.IncludeUnpublishedProducts, model.IncludeUnpublishedProducts_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.UnmanagedStockQuantity, model.UnmanagedStockQuantity_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.ApplyDiscountsToCatalogPrices, model.ApplyDiscountsToCatalogPrices_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.AllowQuantityUpdate, model.AllowQuantityUpdate_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.StockWarehouseId, model.StockWarehouseId_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.AllowPriceUpdate, model.AllowPriceUpdate_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.UpdateOldPrice, model.UpdateOldPrice_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.AllowOrderAdd, model.AllowOrderAdd_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.OrderAddAssignToRegisteredCustomer, model.OrderAddAssignToRegisteredCustomer_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.OrderAddPlaceholderProductId, model.OrderAddPlaceholderProductId_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.OrderAddReduceStock, model.OrderAddReduceStock_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.OrderAddPublishEvents, model.OrderAddPublishEvents_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.ApiEnabled, model.ApiEnabled_OverrideForStore, storeScope, false);

            // Same forced override as the password: a new token entered in store scope is kept
            // even when the override box was not ticked.
            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.ApiToken, model.ApiToken_OverrideForStore || (storeScope > 0 && apiTokenChanged), storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.ShopSourceId, model.ShopSourceId_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.PushOrderStatus, model.PushOrderStatus_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.PushPayment, model.PushPayment_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.PushShipments, model.PushShipments_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.StatusIdPending, model.StatusIdPending_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.StatusIdProcessing, model.StatusIdProcessing_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.StatusIdShipped, model.StatusIdShipped_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.StatusIdDelivered, model.StatusIdDelivered_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.StatusIdComplete, model.StatusIdComplete_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.StatusIdCancelled, model.StatusIdCancelled_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.DefaultCourierCode, model.DefaultCourierCode_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.MaxPushAttempts, model.MaxPushAttempts_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.LogMode, model.LogModeId_OverrideForStore, storeScope, false);

            await _settingService.SaveSettingOverridablePerStoreAsync(
                settings, x => x.LogConnectorReads, model.LogConnectorReads_OverrideForStore, storeScope, false);

            // The settings service cache and the all-settings dictionary are cleared only once,
            // after every save, so the next read sees the new values.
            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Cached API data was fetched with the old token, so it is discarded before lists are
            // reloaded.
            if (apiTokenChanged)
            {
                await _apiService.ClearCacheAsync();
            }

            return apiTokenChanged;
        }

        /// <summary>
        /// GET entry point of the settings page.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> Configure()
        {
            // A scope of 0 means the admin is editing the values shared by all stores.
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var model = await _modelFactory.PrepareConfigurationModelAsync(storeScope);

            // Licence notices are queued before the view renders so they appear on this page load.
            await DisplayLicenceAsync();

            return View(BuildViewPath("Configure.cshtml"), model);
        }

        /// <summary>
        /// Handles the plain save button; TestApi and ReloadLists take the same action name when
        /// their button is present in the form.
        /// </summary>
        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]

        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            // An invalid post falls back to the GET action, which prepares the model again from
            // the factory.
            if (!ModelState.IsValid)
                return await Configure();

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var apiTokenChanged = await ApplySettings(model, storeScope);

            // Runs after the save so the registration check reads the newly stored values.
            await _license.RefreshRegisterAsync();

            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Misc.BaseLinker.ConfigurationSaved"));

            // Lists are reloaded only when the token changed, because only then was the cached API
            // data cleared and fetched data could differ.
            if (apiTokenChanged)
                await ReloadListsCoreAsync(storeScope);

            return RedirectToConfigureView();
        }

        /// <summary>
        /// Selected instead of the plain save when the posted form contains the testapi button
        /// value.
        /// </summary>
        [HttpPost, ActionName("Configure")]
        [FormValueRequired("testapi")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> TestApi(ConfigurationModel model)
        {
            if (!ModelState.IsValid)
                return await Configure();

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();

            // The form is saved first so the connection test uses exactly what the admin typed,
            // and the lists reload whether or not the token changed.
            await ApplySettings(model, storeScope);
            await ReloadListsCoreAsync(storeScope);

            return RedirectToConfigureView();
        }

        /// <summary>
        /// Selected when the form contains the reloadlists button; it does not save the posted
        /// form.
        /// </summary>
        [HttpPost, ActionName("Configure")]
        [FormValueRequired("reloadlists")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ReloadLists()
        {
            // Clearing the API cache first makes the connection test fetch fresh lists instead of
            // cached ones.
            await _apiService.ClearCacheAsync();
            await ReloadListsCoreAsync(await _storeContext.GetActiveStoreScopeConfigurationAsync());

            return RedirectToConfigureView();
        }

        /// <summary>
        /// Called from the page by AJAX; it always answers with JSON, even on failure.
        /// </summary>
        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> SelfTest()
        {
            try
            {
                var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
                // With a specific store scope the test runs against that store, otherwise against
                // the store serving the current request.
                var store = storeScope > 0
                    ? await _storeService.GetStoreByIdAsync(storeScope)
                    : await _storeContext.GetCurrentStoreAsync();

                var settings = await _settingService.LoadSettingAsync<BaseLinkerSettings>(storeScope);

                var result = await _connectorService.RunSelfTestAsync(store, settings);
                // Serialized with Newtonsoft through JsonContent rather than the framework's Json
                // helper.
                return JsonContent(result);
            }
            catch (Exception ex)
            {
                // Any exception becomes a failed result whose message is the localized failure
                // text, a colon and the exception message, so the caller always receives the same
                // JSON shape.
                var result = new SelfTestResult { Success = false };

                result.Message = await _localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Misc.BaseLinker.SelfTestFailed") + ": " + ex.Message;
                return JsonContent(result);
            }
        }

        /// <summary>
        /// Serializes with Newtonsoft default settings, so property names keep their C# casing.
        /// </summary>
        private ContentResult JsonContent(object obj) => new ContentResult
        {
            Content = JsonConvert.SerializeObject(obj),
            ContentType = "application/json"
        };

        /// <summary>
        /// Runs the queue once on demand and returns JSON with a success flag and an HTML message.
        /// </summary>
        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ManualRunTask()
        {
            try
            {
                var runResult = await _apiService.ProcessQueueAsync(null, true);

                string msg;
                // A busy queue that processed nothing only reports that a run is already in
                // progress, without the counters.
                if (runResult.IsBusy && runResult.Processed == 0)
                {
                    msg = await _localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Misc.BaseLinker.ManualRun.AlreadyRunning");
                }
                else
                {
                    // The localized template receives four arguments in order: processed,
                    // succeeded, failed and skipped counts; with 5, 3, 1, 1 each placeholder is
                    // filled from those.
                    msg = string.Format(
                        await _localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Misc.BaseLinker.ManualRun.Result"),
                        runResult.Processed, runResult.Succeeded, runResult.Failed, runResult.Skipped);

                    // When some items were processed while the queue was also reported busy, the
                    // already-running note is appended after the counters.
                    if (runResult.IsBusy)
                        msg += "<br />" + await _localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Misc.BaseLinker.ManualRun.AlreadyRunning");
                }

                // Errors are joined with HTML line breaks, so the page must render the message as
                // HTML.
                if (runResult.Errors.Any())
                    msg += "<br />" + string.Join("<br />", runResult.Errors);

                // Success is false whenever any error was returned, even if some items succeeded.
                return Json(new { success = !runResult.Errors.Any(), message = msg });
            }
            catch (Exception ex)
            {
                // Exceptions are reported as a failed JSON result with the exception message,
                // keeping the response shape the page expects.
                return Json(new { success = false, message = "Blad: " + ex.Message });
            }
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> RestoreDefaultResources()
        {
            try
            {
                // Reinstalls the plugin's default locale strings; success and failure both surface
                // as notifications on the redirected page.
                await InstallLocaleResources.InstallAsync();
                _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Misc.BaseLinker.ResourcesRestored"));
            }
            catch (Exception ex)
            {
                await _notificationService.ErrorNotificationAsync(ex);
            }

            return RedirectToConfigureView();
        }

        /// <summary>
        /// Only clears the plugin's log file and returns to the settings page.
        /// </summary>
        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public IActionResult ClearLogFile()
        {
            _zendatraLogger.ClearLogFile();
            return RedirectToConfigureView();
        }

        /// <summary>
        /// Returns the log as a plain-text download named after the log file.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> GetLogFile()
        {
            var bytes = await _zendatraLogger.ReadAllBytesAsync();

            // When the logger returns no bytes, the action redirects back to the settings page
            // instead of sending an empty file.
            if (bytes != null)
                return File(bytes, MimeTypes.TextPlain, _fileProvider.GetFileName(_zendatraLogger.GetLogFilePath()));

            return RedirectToConfigureView();
        }

        [HttpPost]
        [CheckPermission(StandardPermission.Configuration.MANAGE_SETTINGS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // On success a confirmation is shown; on failure errors are shown only when the
            // licence object reports some, otherwise the page reloads without a message.
            if (await _license.RenewTrialPeriodAsync())
            {
                _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Misc.BaseLinker.TrialPeriodExtended"));
            }
            else
            {
                if (_license.HasErrors())
                {
                    foreach (var error in _license.GetErrors())
                        _notificationService.ErrorNotification(error);
                }
            }

            return RedirectToConfigureView();
        }

        /// <summary>
        /// Tests the connection with settings loaded again for the scope, so values saved just
        /// before are used, and reports the outcome as a notification.
        /// </summary>
        private async Task ReloadListsCoreAsync(int storeScope)
        {
            var result = await _apiService.TestConnectionAsync(
                await _settingService.LoadSettingAsync<BaseLinkerSettings>(storeScope),
                storeScope);

            // A null error means success; the message is formatted with the number of sources
            // returned.
            if (result.Error == null)
            {
                _notificationService.SuccessNotification(string.Format(
                    await _localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Misc.BaseLinker.ListsReloaded"),
                    result.Sources.Count));

                return;
            }

            // On failure the error text is inserted into the localized connection-failed template.
            _notificationService.ErrorNotification(string.Format(
                await _localizationService.GetResourceAsync("Plugins.MelveVo.Plugin.Misc.BaseLinker.ConnectionFailed"),
                result.Error));
        }

        /// <summary>
        /// Shows the licence message only when there is one; registered and development licences
        /// get a warning, every other status an error.
        /// </summary>
        private async Task DisplayLicenceAsync()
        {
            var licenceMessage = await _license.GetMessageAboutLicenceAsync();
            if (!string.IsNullOrEmpty(licenceMessage))
            {
                var status = await _license.GetLicenseStatusAsync();
                // Any status other than these two, such as an expired or unregistered licence, is
                // shown as an error.
                if (status == LicenseStatus.Registered || status == LicenseStatus.Development)
                {
                    _notificationService.WarningNotification(licenceMessage, false);
                }
                else
                {
                    _notificationService.ErrorNotification(licenceMessage, false);
                }
            }
        }

    }
}
