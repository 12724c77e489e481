/*
 * Carries the plugin's settings between the admin configuration page and the server as one view
 * model. Each editable setting is a property whose label comes from a locale resource key. Most
 * settings have a paired _OverrideForStore flag, and settings chosen from a list have an Available
 * list of SelectListItem options beside them. ActiveStoreScopeConfiguration holds the store scope
 * the page works in. Properties such as LastCall, QueuePending, QueueFailed and the license values
 * have no override flag. The constructor starts every option and selection list empty rather than
 * null.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Misc.BaseLinker.Models
{
    /// <summary>
    /// Represents plugin configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel
    {
        /// <summary>
        /// Fills all twelve list properties of the record with empty lists, so a view can enumerate
        /// any of them without a null check even when no options were loaded.
        /// </summary>
        public ConfigurationModel()
        {
            AvailableOrderStatuses = new List<SelectListItem>();
            // The two Selected lists hold the values the user picked, and the Available lists hold
            // the options. Because both Selected lists start empty, their multi-selects render
            // with nothing chosen until values are assigned.
            SelectedExportOrderStatusIds = new List<int>();
            AvailablePaymentMethods = new List<SelectListItem>();
            SelectedCodPaymentMethods = new List<string>();
            AvailableAdjustmentModes = new List<SelectListItem>();
            AvailableWantInvoiceModes = new List<SelectListItem>();
            AvailableAddressAttributes = new List<SelectListItem>();
            AvailableLanguages = new List<SelectListItem>();
            AvailableWarehouses = new List<SelectListItem>();
            AvailableShops = new List<SelectListItem>();
            AvailableBaseLinkerStatuses = new List<SelectListItem>();
            AvailableLogModes = new List<SelectListItem>();
        }

        /// <summary>
        /// Store scope the settings are being edited for; the _OverrideForStore flags are read
        /// against this scope.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        #region Connection section
        
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.Enabled")]
        public bool Enabled { get; set; }
        /// <summary>
        /// Paired with Enabled by name. Every later _OverrideForStore flag follows the same pattern
        /// of setting name plus _OverrideForStore.
        /// </summary>
        public bool Enabled_OverrideForStore { get; set; }

        /// <summary>
        /// Its label key sits under Connection rather than Fields, unlike every other label in this
        /// model.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Connection.Url")]
        public string ConnectorUrl { get; set; }
        /// <summary>
        /// Has no label attribute and no override flag, unlike ConnectorUrl above it.
        /// </summary>
        public string ConnectorPhpUrl { get; set; }


        /// <summary>
        /// DataType.Password makes the default editor a masked input, and NoTrim keeps leading and
        /// trailing spaces on binding. A value such as " abc " therefore arrives with its spaces
        /// intact.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.CommunicationPassword")]
        [DataType(DataType.Password)]
        [NoTrim]
        public string CommunicationPassword { get; set; }
        public bool CommunicationPassword_OverrideForStore { get; set; }
        /// <summary>
        /// Unlike the password itself, HasPassword and SamePassword carry no label and no override
        /// flag.
        /// </summary>
        public bool HasPassword { get; set; }
        public bool SamePassword { get; set; }

        /// <summary>
        /// Plain string with no label or override flag.
        /// </summary>
        public string LastCall { get; set; }

        #endregion

        #region Orders export section

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ExportOrdersOfAllStores")]
        public bool ExportOrdersOfAllStores { get; set; }
        public bool ExportOrdersOfAllStores_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.TestMode")]
        public bool TestMode { get; set; }
        public bool TestMode_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.OfferOrders")]
        public bool OfferOrders { get; set; }
        public bool OfferOrders_OverrideForStore { get; set; }

        /// <summary>
        /// The selection list is named SelectedExportOrderStatusIds, but its override flag below is
        /// named ExportOrderStatusIds_OverrideForStore. Renaming either one breaks the name pairing
        /// that the other flags keep.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ExportOrderStatusIds")]
        public IList<int> SelectedExportOrderStatusIds { get; set; }
        public bool ExportOrderStatusIds_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableOrderStatuses { get; set; }

        /// <summary>
        /// UIHint selects the DateTime editor template. The property is a non-nullable DateTime, so
        /// an unset value is DateTime.MinValue, never null.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ExportFromDateUtc")]
        [UIHint("DateTime")]
        public DateTime ExportFromDateUtc { get; set; }
        public bool ExportFromDateUtc_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.TreatCodAsPaid")]
        public bool TreatCodAsPaid { get; set; }
        public bool TreatCodAsPaid_OverrideForStore { get; set; }

        /// <summary>
        /// Holds payment method system names as strings, not numeric ids. Its override flag uses
        /// the name CodPaymentMethodSystemNames rather than SelectedCodPaymentMethods.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.CodPaymentMethodSystemNames")]
        public IList<string> SelectedCodPaymentMethods { get; set; }
        public bool CodPaymentMethodSystemNames_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailablePaymentMethods { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ExcludeBaseLinkerOrders")]
        public bool ExcludeBaseLinkerOrders { get; set; }
        public bool ExcludeBaseLinkerOrders_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ExportAmountsInOrderCurrency")]
        public bool ExportAmountsInOrderCurrency { get; set; }
        public bool ExportAmountsInOrderCurrency_OverrideForStore { get; set; }

        /// <summary>
        /// Single choice stored as an int next to its options. A picked option whose Value is "2"
        /// binds AdjustmentModeId = 2, so every option Value must parse as an int.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.AdjustmentMode")]
        public int AdjustmentModeId { get; set; }
        public bool AdjustmentModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableAdjustmentModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.AppendAttributesToItemName")]
        public bool AppendAttributesToItemName { get; set; }
        public bool AppendAttributesToItemName_OverrideForStore { get; set; }

        /// <summary>
        /// Same int-plus-options pattern as AdjustmentModeId, with AvailableWantInvoiceModes as its
        /// list.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.WantInvoiceMode")]
        public int WantInvoiceModeId { get; set; }
        public bool WantInvoiceModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableWantInvoiceModes { get; set; }

        /// <summary>
        /// An address attribute id chosen from AvailableAddressAttributes, which is the option list
        /// that follows it.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.NipAddressAttributeId")]
        public int NipAddressAttributeId { get; set; }
        public bool NipAddressAttributeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableAddressAttributes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.IncludeCheckoutAttributesInComments")]
        public bool IncludeCheckoutAttributesInComments { get; set; }
        public bool IncludeCheckoutAttributesInComments_OverrideForStore { get; set; }

        /// <summary>
        /// A single free-text string; no format or validation attribute is declared for it here.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.PickupPointAttributeKeys")]
        public string PickupPointAttributeKeys { get; set; }
        public bool PickupPointAttributeKeys_OverrideForStore { get; set; }

        #endregion

        #region Status sync section

        /// <summary>
        /// Each status sync switch is a plain bool with its own override flag, so each one can be
        /// set per store on its own.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ApplyStatusUpdates")]
        public bool ApplyStatusUpdates { get; set; }
        public bool ApplyStatusUpdates_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ApplyPaidUpdates")]
        public bool ApplyPaidUpdates { get; set; }
        public bool ApplyPaidUpdates_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ApplyTrackingNumbers")]
        public bool ApplyTrackingNumbers { get; set; }
        public bool ApplyTrackingNumbers_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.AllowCancelOrders")]
        public bool AllowCancelOrders { get; set; }
        public bool AllowCancelOrders_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.CompleteMarksShippedAndDelivered")]
        public bool CompleteMarksShippedAndDelivered { get; set; }
        public bool CompleteMarksShippedAndDelivered_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.NotifyCustomerAboutShipment")]
        public bool NotifyCustomerAboutShipment { get; set; }
        public bool NotifyCustomerAboutShipment_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.NotifyCustomerAboutDelivery")]
        public bool NotifyCustomerAboutDelivery { get; set; }
        public bool NotifyCustomerAboutDelivery_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.NotifyCustomerAboutCancellation")]
        public bool NotifyCustomerAboutCancellation { get; set; }
        public bool NotifyCustomerAboutCancellation_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.AddTrackingNoteForCustomer")]
        public bool AddTrackingNoteForCustomer { get; set; }
        public bool AddTrackingNoteForCustomer_OverrideForStore { get; set; }

        #endregion

        #region Catalog section

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.OfferCatalog")]
        public bool OfferCatalog { get; set; }
        public bool OfferCatalog_OverrideForStore { get; set; }

        /// <summary>
        /// Language id picked from AvailableLanguages; the option Values must parse as ints, the
        /// same as the other id choices.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.CatalogLanguageId")]
        public int CatalogLanguageId { get; set; }
        public bool CatalogLanguageId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableLanguages { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.IncludeUnpublishedProducts")]
        public bool IncludeUnpublishedProducts { get; set; }
        public bool IncludeUnpublishedProducts_OverrideForStore { get; set; }

        /// <summary>
        /// No Range attribute is declared, so any int, including zero or a negative number, binds
        /// as entered.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.UnmanagedStockQuantity")]
        public int UnmanagedStockQuantity { get; set; }
        public bool UnmanagedStockQuantity_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ApplyDiscountsToCatalogPrices")]
        public bool ApplyDiscountsToCatalogPrices { get; set; }
        public bool ApplyDiscountsToCatalogPrices_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.AllowQuantityUpdate")]
        public bool AllowQuantityUpdate { get; set; }
        public bool AllowQuantityUpdate_OverrideForStore { get; set; }
        
        /// <summary>
        /// Warehouse id picked from AvailableWarehouses, the option list that follows it.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StockWarehouseId")]
        public int StockWarehouseId { get; set; }
        public bool StockWarehouseId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableWarehouses { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.AllowPriceUpdate")]
        public bool AllowPriceUpdate { get; set; }
        public bool AllowPriceUpdate_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.UpdateOldPrice")]
        public bool UpdateOldPrice { get; set; }
        public bool UpdateOldPrice_OverrideForStore { get; set; }

        #endregion

        #region Order add section

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.AllowOrderAdd")]
        public bool AllowOrderAdd { get; set; }
        public bool AllowOrderAdd_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.OrderAddAssignToRegisteredCustomer")]
        public bool OrderAddAssignToRegisteredCustomer { get; set; }
        public bool OrderAddAssignToRegisteredCustomer_OverrideForStore { get; set; }

        /// <summary>
        /// Has no option list, so the product id is entered as a number and is not checked against
        /// any list in this model.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.OrderAddPlaceholderProductId")]
        public int OrderAddPlaceholderProductId { get; set; }
        public bool OrderAddPlaceholderProductId_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.OrderAddReduceStock")]
        public bool OrderAddReduceStock { get; set; }
        public bool OrderAddReduceStock_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.OrderAddPublishEvents")]
        public bool OrderAddPublishEvents { get; set; }
        public bool OrderAddPublishEvents_OverrideForStore { get; set; }

        #endregion

        #region API section

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ApiEnabled")]
        public bool ApiEnabled { get; set; }
        public bool ApiEnabled_OverrideForStore { get; set; }

        /// <summary>
        /// Masked and untrimmed on binding, the same as CommunicationPassword.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ApiToken")]
        [DataType(DataType.Password)]
        [NoTrim]
        public string ApiToken { get; set; }
        public bool ApiToken_OverrideForStore { get; set; }
        /// <summary>
        /// HasApiToken and ApiListsError carry no label and no override flag. ApiListsError is a
        /// string kept apart from the option lists it sits beside.
        /// </summary>
        public bool HasApiToken { get; set; }
        public string ApiListsError { get; set; }

        /// <summary>
        /// Shop id picked from AvailableShops. That list is initialised empty, so the dropdown has
        /// no entries until it is filled.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ShopSourceId")]
        public int ShopSourceId { get; set; }
        public bool ShopSourceId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableShops { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.PushOrderStatus")]
        public bool PushOrderStatus { get; set; }
        public bool PushOrderStatus_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.PushPayment")]
        public bool PushPayment { get; set; }
        public bool PushPayment_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.PushShipments")]
        public bool PushShipments { get; set; }
        public bool PushShipments_OverrideForStore { get; set; }

        /// <summary>
        /// The six StatusId properties have no option list of their own.
        /// AvailableBaseLinkerStatuses, after the last of them, is the only status list in this
        /// block.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StatusIdPending")]
        public int StatusIdPending { get; set; }
        public bool StatusIdPending_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StatusIdProcessing")]
        public int StatusIdProcessing { get; set; }
        public bool StatusIdProcessing_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StatusIdShipped")]
        public int StatusIdShipped { get; set; }
        public bool StatusIdShipped_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StatusIdDelivered")]
        public int StatusIdDelivered { get; set; }
        public bool StatusIdDelivered_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StatusIdComplete")]
        public int StatusIdComplete { get; set; }
        public bool StatusIdComplete_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StatusIdCancelled")]
        public int StatusIdCancelled { get; set; }
        public bool StatusIdCancelled_OverrideForStore { get; set; }

        /// <summary>
        /// The only status option list in this section; it follows all six StatusId properties.
        /// </summary>
        public IList<SelectListItem> AvailableBaseLinkerStatuses { get; set; }

        /// <summary>
        /// Free-text code with an override flag and no option list.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.DefaultCourierCode")]
        public string DefaultCourierCode { get; set; }
        public bool DefaultCourierCode_OverrideForStore { get; set; }

        /// <summary>
        /// No Range attribute is declared, so zero or negative values bind as entered.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.MaxPushAttempts")]
        public int MaxPushAttempts { get; set; }
        public bool MaxPushAttempts_OverrideForStore { get; set; }

        /// <summary>
        /// Two counts with no label or override flag, unlike the settings around them.
        /// </summary>
        public int QueuePending { get; set; }
        public int QueueFailed { get; set; }

        /// <summary>
        /// Log mode stored as an int, chosen from AvailableLogModes.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.LogMode")]
        public int LogModeId { get; set; }
        public bool LogModeId_OverrideForStore { get; set; }
        public IList<SelectListItem> AvailableLogModes { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.LogConnectorReads")]
        public bool LogConnectorReads { get; set; }
        public bool LogConnectorReads_OverrideForStore { get; set; }

        /// <summary>
        /// The only setting in this section with no _OverrideForStore companion.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.LogRetentionDays")]
        public int LogRetentionDays { get; set; }

        #endregion

        #region License section

        /// <summary>
        /// The lowercase property name also appears in its resource key. This property has no
        /// override flag.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// The license properties have no override flags, unlike the settings in the other
        /// sections.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.SerialNumber")]
        public string SerialNumber { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StoreUrl")]
        public string StoreUrl { get; set; }

        public LicenseStatus LicenseStatus { get; set; }
        /// <summary>
        /// Kept as a string rather than a DateTime, so the DateTime editor template and date
        /// parsing do not apply to it.
        /// </summary>
        public string TrialPeriodEnd { get; set; }

        #endregion
    }
}
