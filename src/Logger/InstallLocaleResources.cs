/*
 * Holds the plugin's default English texts as nopCommerce locale resources, plus three lifecycle
 * steps that manage them. InstallAsync writes them, UnInstallAsync deletes them by key prefix, and
 * UpdateAsync rewrites them only when told the stored version is older. Install and removal work
 * on different key sets: install writes every key in Resources, while removal deletes whatever
 * starts with one of OwnPrefixes. A key added to Resources is therefore only removed on uninstall
 * if it falls under one of those prefixes. Several texts are format strings whose numbered
 * placeholders must be matched by the arguments their users pass.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Misc.BaseLinker.Logger
{
    /// <summary>
    /// Default (English) locale resources of the plugin.
    /// </summary>
    public static class InstallLocaleResources
    {
        /// <summary>
        /// Prefixes of the keys owned by the plugin (removed on uninstall).
        /// </summary>
        private static readonly string[] OwnPrefixes =
        [
            "Admin.MelveVo.Plugin.Misc.BaseLinker.", "Plugins.MelveVo.Plugin.Misc.BaseLinker.", "Plugins.Misc.BaseLinker.",
            "MelveVo.BaseLinker.", "BaseLinker.", "Enums.MelveVo.Plugin.Misc.BaseLinker."
        ];

        /// <summary>
        /// An expression-bodied property, so every read builds a fresh dictionary and no caller can
        /// change the texts another caller sees. The entries use indexer initializers, which call
        /// the setter, so a key listed twice keeps its last text instead of throwing as Add would.
        /// Placeholders are positional: ManualRun.Result with arguments 5, 3, 1, 1 reads
        /// "Processed: 5, sent: 3, failed: 1, skipped: 1.". If the text is formatted with
        /// string.Format, fewer than four arguments throw a FormatException. The Enums.* keys embed
        /// an enum's namespace, type and member name, so renaming or moving an enum breaks its
        /// label.
        /// </summary>
        private static Dictionary<string, string> Resources => new()
        {
            // configuration fields
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.Enabled"] = "Enabled",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Connection.Url"] = "Connector URL",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.CommunicationPassword"] = "Communication password",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ExportOrdersOfAllStores"] = "Export orders of all stores",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.TestMode"] = "Test mode",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.OfferOrders"] = "Offer orders",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ExportOrderStatusIds"] = "Export orders with statuses",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ExportFromDateUtc"] = "Export orders placed from",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.TreatCodAsPaid"] = "Treat cash on delivery as paid",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.CodPaymentMethodSystemNames"] = "Cash on delivery payment methods",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ExcludeBaseLinkerOrders"] = "Exclude orders added by BaseLinker",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ExportAmountsInOrderCurrency"] = "Export amounts in the order currency",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.AdjustmentMode"] = "Order total adjustments",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.AppendAttributesToItemName"] = "Append attributes to the item name",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.WantInvoiceMode"] = "Invoice requested",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.NipAddressAttributeId"] = "VAT number address attribute",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.IncludeCheckoutAttributesInComments"] = "Include checkout attributes in comments",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.PickupPointAttributeKeys"] = "Pickup point attribute names",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ApplyStatusUpdates"] = "Apply status updates",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ApplyPaidUpdates"] = "Apply payment updates",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ApplyTrackingNumbers"] = "Apply tracking numbers",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.AllowCancelOrders"] = "Allow cancelling orders",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.CompleteMarksShippedAndDelivered"] = "Tracking number marks the order shipped and delivered",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.NotifyCustomerAboutShipment"] = "Notify the customer about the shipment",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.NotifyCustomerAboutDelivery"] = "Notify the customer about the delivery",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.NotifyCustomerAboutCancellation"] = "Notify the customer about the cancellation",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.AddTrackingNoteForCustomer"] = "Add a tracking note for the customer",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.OfferCatalog"] = "Offer the catalog",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.CatalogLanguageId"] = "Catalog language",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.IncludeUnpublishedProducts"] = "Include unpublished products",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.UnmanagedStockQuantity"] = "Quantity of products without stock management",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ApplyDiscountsToCatalogPrices"] = "Apply discounts to catalog prices",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.AllowQuantityUpdate"] = "Allow quantity updates",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StockWarehouseId"] = "Stock warehouse",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.AllowPriceUpdate"] = "Allow price updates",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.UpdateOldPrice"] = "Update the old price",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.AllowOrderAdd"] = "Allow adding orders",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.OrderAddAssignToRegisteredCustomer"] = "Assign added orders to registered customers",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.OrderAddPlaceholderProductId"] = "Placeholder product ID",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.OrderAddReduceStock"] = "Reduce stock of added orders",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.OrderAddPublishEvents"] = "Publish events for added orders",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ApiEnabled"] = "BaseLinker API enabled",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ApiToken"] = "BaseLinker API token",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.ShopSourceId"] = "Order source",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.PushOrderStatus"] = "Send order statuses",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.PushPayment"] = "Send payments",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.PushShipments"] = "Send shipments",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StatusIdPending"] = "BaseLinker status for Pending",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StatusIdProcessing"] = "BaseLinker status for Processing",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StatusIdShipped"] = "BaseLinker status for Shipped",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StatusIdDelivered"] = "BaseLinker status for Delivered",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StatusIdComplete"] = "BaseLinker status for Complete",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StatusIdCancelled"] = "BaseLinker status for Cancelled",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.DefaultCourierCode"] = "Default courier code",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.MaxPushAttempts"] = "Maximum send attempts",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.LogMode"] = "Log mode",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.LogConnectorReads"] = "Log connector reads",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.LogRetentionDays"] = "Keep log entries (days)",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.showDebugInfo"] = "Write the debug log file",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.SerialNumber"] = "Serial number",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Fields.StoreUrl"] = "Store URL",

            // integration log
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.CreatedFrom"] = "Created from",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.CreatedTo"] = "Created to",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.Store"] = "Store",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.LogType"] = "Type",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.LogLevel"] = "Level",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.OrderId"] = "Order ID",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.Order"] = "Order",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.SearchText"] = "Search text",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.ActionName"] = "Action",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.Message"] = "Message",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.Details"] = "Details",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.DurationMs"] = "Duration (ms)",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.IpAddress"] = "IP address",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Fields.CreatedOn"] = "Created on",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log"] = "BaseLinker log",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Search"] = "Search",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.DeleteSelected"] = "Delete selected",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.ClearAll"] = "Clear the log",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Entry"] = "Log entry",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.BackToList"] = "Back to the log",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Log.Delete"] = "Delete",

            // configuration page
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Configuration"] = "BaseLinker configuration",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.OverrideForStore"] = "Override for this store",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Connection.Or"] = "or",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Connection.NoCall"] = "BaseLinker has not called the connector yet.",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Queue"] = "Queue (pending / failed)",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.License.Status"] = "Licence",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.License.TrialPeriodEnd"] = "trial period ends",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.License.ExtendTrial"] = "Extend the trial period",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Section.Connection"] = "Connector",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Section.Orders"] = "Orders export",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Section.Updates"] = "Order updates from BaseLinker",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Section.Catalog"] = "Catalog",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Section.OrderAdd"] = "Orders added by BaseLinker",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Section.Api"] = "BaseLinker API",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Section.Log"] = "Integration log",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Section.License"] = "Licence and debug log",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.PasswordSet"] = "A password is set; leave the field empty to keep it.",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.PasswordNotSet"] = "No password is set.",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.SamePassword"] = "Another store uses the same password.",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.ApiTokenSet"] = "A token is set; leave the field empty to keep it.",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.ApiTokenNotSet"] = "No token is set.",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Save"] = "Save",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.TestApi"] = "Save and test the API connection",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.ReloadLists"] = "Reload the lists from BaseLinker",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.SelfTest"] = "Self-test",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.ManualRun"] = "Send the queue now",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.RestoreResources"] = "Restore the default texts",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.DebugLog.Download"] = "Download the debug log",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.DebugLog.Clear"] = "Clear the debug log",

            // order card
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Card.Disabled"] = "The integration is disabled for this store.",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Card.ApiInactive"] = "The BaseLinker API is not active.",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Card.TestMode"] = "Test mode is on.",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Card.BaseLinkerOrderId"] = "BaseLinker order ID",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Card.Imported"] = "added by BaseLinker",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Card.Exported"] = "exported to BaseLinker",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Card.Marketplace"] = "Marketplace",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Card.Exports"] = "Exports",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Card.LastUpdate"] = "Last update from BaseLinker",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Card.Tracking"] = "Shipment",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Card.NotLinked"] = "BaseLinker has not taken this order yet.",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Card.Preview"] = "Export preview",
            ["Admin.MelveVo.Plugin.Misc.BaseLinker.Card.PushNow"] = "Send to BaseLinker now",
            ["BaseLinker.Logs.ClearedSuccessfully"] = "The log has been cleared.",

            // messages
            ["Plugins.MelveVo.Plugin.Misc.BaseLinker.ConfigurationSaved"] = "The configuration has been saved.",
            ["Plugins.MelveVo.Plugin.Misc.BaseLinker.ListsReloaded"] = "The lists have been reloaded from BaseLinker (order sources: {0}).",
            ["Plugins.MelveVo.Plugin.Misc.BaseLinker.ConnectionFailed"] = "Connection to BaseLinker failed: {0}",
            ["Plugins.MelveVo.Plugin.Misc.BaseLinker.SelfTestFailed"] = "The self-test failed",
            ["Plugins.MelveVo.Plugin.Misc.BaseLinker.ManualRun.AlreadyRunning"] = "The queue is already being processed.",
            ["Plugins.MelveVo.Plugin.Misc.BaseLinker.ManualRun.Result"] = "Processed: {0}, sent: {1}, failed: {2}, skipped: {3}.",
            ["Plugins.MelveVo.Plugin.Misc.BaseLinker.ResourcesRestored"] = "The default texts have been restored.",
            ["Plugins.MelveVo.Plugin.Misc.BaseLinker.TrialPeriodExtended"] = "The trial period has been extended.",
            ["Plugins.MelveVo.Plugin.Misc.BaseLinker.TrackingNumberAdded"] = "Your order has been shipped with {0}, tracking number {1}. {2}",
            ["Plugins.MelveVo.Plugin.Misc.BaseLinker.API.IsDisabled"] = "The BaseLinker API is disabled.",
            ["Plugins.MelveVo.Plugin.Misc.BaseLinker.API.OrderAlreadyQueued"] = "Nothing is waiting in the queue for this order.",
            ["Plugins.MelveVo.Plugin.Misc.BaseLinker.API.Posting"] = "Sending to BaseLinker failed: {0}",
            ["Plugins.MelveVo.Plugin.Misc.BaseLinker.API.QueueRunBusy"] = "The queue is busy; the order will be sent shortly.",
            ["Plugins.MelveVo.Plugin.Misc.BaseLinker.API.PostSuccess"] = "The order has been sent to BaseLinker.",
            ["Plugins.Misc.BaseLinker.Admin.Custom"] = "Custom value",
            ["Plugins.Misc.BaseLinker.Admin.Message.LastCall"] = "Last BaseLinker call: {0} ({1})",
            ["Plugins.Misc.BaseLinker.Admin.NoLanguage"] = "Store default language",
            ["Plugins.Misc.BaseLinker.Admin.NoWarehouse"] = "All warehouses",
            ["Plugins.Misc.BaseLinker.Admin.NoStatus"] = "Do not change",
            ["Plugins.Misc.BaseLinker.Admin.ApiListsError"] = "The lists could not be loaded from BaseLinker: {0}",
            ["MelveVo.BaseLinker.SelfTest.Ok"] = "OK",
            ["MelveVo.BaseLinker.SelfTest.Warning"] = "Warning",
            ["MelveVo.BaseLinker.SelfTest.Failed"] = "Failed",
            ["MelveVo.BaseLinker.SelfTest.StepStoreAccess"] = "Communication password and store access",
            ["MelveVo.BaseLinker.SelfTest.NoPassword"] = "The communication password is not set.",
            ["MelveVo.BaseLinker.SelfTest.StepHttp"] = "Connector URL over HTTP",
            ["MelveVo.BaseLinker.SelfTest.Unreachable"] = "The connector could not be reached: {0}",
            ["MelveVo.BaseLinker.SelfTest.StepBaseLinker"] = "Connection to the BaseLinker API",

            // exported order lines
            ["Order.PaymentMethodAdditionalFee"] = "Payment method additional fee",
            ["Order.TotalDiscount"] = "Order discount",
            ["Order.TotalAdjustment"] = "Order adjustment",
            ["BaseLinker.OrderExport.ManualCorrection"] = "Manual correction",
            ["BaseLinker.OrderExport.Shipped"] = "Shipped",
            ["BaseLinker.OrderExport.Delivered"] = "Delivered",

            // enums
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.BaseLinkerLogType.Connector"] = "Connector",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.BaseLinkerLogType.OrderExport"] = "Order export",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.BaseLinkerLogType.OrderUpdate"] = "Order update",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.BaseLinkerLogType.OrderAdd"] = "Order add",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.BaseLinkerLogType.Catalog"] = "Catalog",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.BaseLinkerLogType.StockUpdate"] = "Stock update",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.BaseLinkerLogType.PriceUpdate"] = "Price update",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.BaseLinkerLogType.ApiPush"] = "API push",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.BaseLinkerLogType.ApiCall"] = "API call",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.BaseLinkerLogType.Security"] = "Security",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.BaseLinkerLogType.SelfTest"] = "Self-test",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.BaseLinkerLogLevel.Success"] = "Success",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.BaseLinkerLogLevel.Warning"] = "Warning",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.BaseLinkerLogLevel.Error"] = "Error",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.QueueAction.StatusPush"] = "Send status",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.QueueAction.PaymentPush"] = "Send payment",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.QueueAction.PackagePush"] = "Send package",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.QueueStatus.Pending"] = "Pending",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.QueueStatus.Done"] = "Done",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.QueueStatus.Failed"] = "Failed",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.QueueStatus.Skipped"] = "Skipped",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.OrderAdjustmentMode.DistributeOverItems"] = "Distribute over the items",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.OrderAdjustmentMode.SeparateLine"] = "Separate line",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.WantInvoiceMode.Never"] = "Never",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.WantInvoiceMode.CompanyOrVatNumber"] = "For a company or VAT number",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.WantInvoiceMode.Always"] = "Always",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.IntegrationLogMode.All"] = "All",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.IntegrationLogMode.WarningsAndErrors"] = "Warnings and errors",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.Domain.IntegrationLogMode.ErrorsOnly"] = "Errors only",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.LicenseStatus.Unregistered"] = "Not registered",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.LicenseStatus.Registered"] = "Registered",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.LicenseStatus.Expired"] = "Expired",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.LicenseStatus.BadProof"] = "Invalid proof",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.LicenseStatus.BadSerialNumber"] = "Invalid serial number",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.LicenseStatus.Development"] = "Development",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.LicenseStatus.ContactToSupport"] = "Contact the support",
            ["Enums.MelveVo.Plugin.Misc.BaseLinker.LicenseStatus.TrialExpired"] = "Trial period expired"
        };

        /// <summary>
        /// Adds the resources, or restores their default texts.
        /// </summary>
        public static async Task InstallAsync()
        {
            // Resolved from the engine's container at call time because a static class has no
            // constructor injection. The call therefore only works once the nopCommerce engine has
            // been initialized.
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            // Sends the whole dictionary in one call. The method updates existing keys as well as
            // adding missing ones, so running it again overwrites any text an administrator has
            // edited with the default shown here.
            await localizationService.AddOrUpdateLocaleResourceAsync(Resources);
        }

        /// <summary>
        /// Deletes the resources of the plugin.
        /// </summary>
        public static async Task UnInstallAsync()
        {
            // Resolved the same way as in InstallAsync, from the engine's container at call time.
            var localizationService = EngineContext.Current.Resolve<ILocalizationService>();
            // Deletion goes by prefix, not by the keys in Resources. Any resource whose key starts
            // with one of these prefixes is removed, including one the plugin did not add. The
            // Order.* keys written by InstallAsync start with none of these prefixes and remain
            // after uninstall. Each prefix's deletion is awaited before the next begins.
            foreach (var prefix in OwnPrefixes)
                await localizationService.DeleteLocaleResourcesAsync(prefix);
        }

        /// <summary>
        /// Restores the resources when the plugin version changed.
        /// </summary>
        /// <param name="needToUpdate">Whether the stored version is older.</param>
        public static async Task UpdateAsync(bool needToUpdate)
        {
            // When needToUpdate is false nothing is written, so edited texts survive. When it is
            // true, InstallAsync runs in full: it overwrites every key in Resources with its
            // default and adds new keys, while keys no longer listed in Resources are left in
            // place.
            if (needToUpdate)
                await InstallAsync();
        }
    }
}
