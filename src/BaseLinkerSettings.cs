using System;
using Nop.Core.Configuration;
using MelveVo.Plugin.Misc.BaseLinker.Domain;

namespace MelveVo.Plugin.Misc.BaseLinker
{
    public class BaseLinkerSettings : ISettings
    {
        // Connector responses and log texts
        public const string JsonContentType = "application/json; charset=utf-8";
        public const string MissingPasswordErrorText = "No communication password (bl_pass).";
        public const string InvalidPasswordErrorText = "Incorrect communication password.";
        public const string IpBlockedErrorText = "Too many failed attempts. Try again later.";
        public const string PluginDisabledErrorText = "The BaseLinker integration is disabled in the shop.";
        public const string UnknownErrorErrorText = "Internal error of the shop.";
        public const string LicenseBlockedLogPrefix = ": connector call refused, licence: ";
        public const string UnhandledErrorConnectorPrefix = ": connector action ";
        public const string UnhandledErrorStorePrefix = " failed in store ";
        public const string UnhandledErrorMessagePrefix = ": ";

        public bool Enabled { get; set; }
        public string CommunicationPassword { get; set; }

        public bool ExportOrdersOfAllStores { get; set; }

        // Logging and export controls
        public bool TestMode { get; set; }
        public bool OfferOrders { get; set; }

        public string ExportOrderStatusIds { get; set; } // comma separated OrderStatus ids
        public DateTime ExportFromDateUtc { get; set; }
        public bool TreatCodAsPaid { get; set; }

        public string CodPaymentMethodSystemNames { get; set; }

        public bool ExcludeBaseLinkerOrders { get; set; }

        // Export amounts converted to order currency instead of primary store currency
        public bool ExportAmountsInOrderCurrency { get; set; }

        // Control adjusting to order total as a dummy product
        public OrderAdjustmentMode AdjustmentMode { get; set; }

        // Append NopCommerce attributes at the end of product name for better mapping in BaseLinker
        public bool AppendAttributesToItemName { get; set; }

        // How to map NopCommerce VAT invoice data to BaseLinker's extra_field_1 ("NIP").
        public WantInvoiceMode WantInvoiceMode { get; set; }

        // Attribute id to read NIP from.
        public int NipAddressAttributeId { get; set; }

        // Include checkout attributes at the top of the comment, like they were set by customer
        public bool IncludeCheckoutAttributesInComments { get; set; }

        // Checkout attribute descriptions (comma separated, case-insensitive) that identify
        // the customer's chosen pickup point.
        public string PickupPointAttributeKeys { get; set; }

        // Apply status updates from BaseLinker (update_status / update_paid action)
        public bool ApplyStatusUpdates { get; set; }
        public bool ApplyPaidUpdates { get; set; }

        // Allow applying tracking numbers (update_shipment action)
        public bool ApplyTrackingNumbers { get; set; }

        // Allow cancelling the order
        public bool AllowCancelOrders { get; set; }

        /// <summary>
        /// When applying a tracking number, also mark the order as Shipped and Delivered.
        /// </summary>
        public bool CompleteMarksShippedAndDelivered { get; set; }

        /// <summary>
        /// Send the shipping notification email to the customer.
        /// </summary>
        public bool NotifyCustomerAboutShipment { get; set; }

        /// <summary>
        /// Send the order-delivered notification email to the customer.
        /// </summary>
        public bool NotifyCustomerAboutDelivery { get; set; }

        /// <summary>
        /// Send the order-cancelled notification email.
        /// </summary>
        public bool NotifyCustomerAboutCancellation { get; set; }

        /// <summary>
        /// Post a note on the order when shipping updates are applied.
        /// </summary>
        public bool AddTrackingNoteForCustomer { get; set; }

        // Offer catalog
        public bool OfferCatalog { get; set; }

        /// <summary>
        /// Language used to export the catalog.
        /// </summary>
        public int CatalogLanguageId { get; set; }

        public bool IncludeUnpublishedProducts { get; set; }

        /// <summary>
        /// Fixed quantity exported for products whose stock is not managed by nopCommerce.
        /// </summary>
        public int UnmanagedStockQuantity { get; set; }

        /// <summary>
        /// Export the final selling price with discounts applied instead of the base price.
        /// </summary>
        public bool ApplyDiscountsToCatalogPrices { get; set; }

        // Apply stock quantity updates from BaseLinker (update_quantity action)
        public bool AllowQuantityUpdate { get; set; }

        public int StockWarehouseId { get; set; }

        // Apply price updates from BaseLinker (update_prices action)
        public bool AllowPriceUpdate { get; set; }
        public bool UpdateOldPrice { get; set; }

        // Add orders from BaseLinker (add_order action)
        public bool AllowOrderAdd { get; set; }
        public bool OrderAddAssignToRegisteredCustomer { get; set; }

        public int OrderAddPlaceholderProductId { get; set; }
        public bool OrderAddReduceStock { get; set; }
        public bool OrderAddPublishEvents { get; set; }

        // Admin API integration (outbound push to BaseLinker)
        public bool ApiEnabled { get; set; }

        /// <summary>
        /// BaseLinker API key.
        /// </summary>
        public string ApiToken { get; set; }

        /// <summary>
        /// The order source id.
        /// </summary>
        public int ShopSourceId { get; set; }

        // Queue push types
        public bool PushOrderStatus { get; set; }
        public bool PushPayment { get; set; }
        public bool PushShipments { get; set; }

        /// <summary>
        /// Optional mapping of nopCommerce OrderStatus ids to BaseLinker status ids.
        /// </summary>
        public int StatusIdPending { get; set; }
        public int StatusIdProcessing { get; set; }
        public int StatusIdShipped { get; set; }
        public int StatusIdDelivered { get; set; }
        public int StatusIdComplete { get; set; }
        public int StatusIdCancelled { get; set; }

        /// <summary>
        /// BaseLinker courier code, e.g. dpd, poczta-polska.
        /// </summary>
        public string DefaultCourierCode { get; set; }

        /// <summary>
        /// Maximum automatic attempts per queued action.
        /// </summary>
        public int MaxPushAttempts { get; set; }

        /// <summary>
        /// Audit log detail.
        /// </summary>
        public IntegrationLogMode LogMode { get; set; }

        /// <summary>
        /// Also write inbound requests that do not relate to orders or products.
        /// </summary>
        public bool LogConnectorReads { get; set; }

        /// <summary>
        /// Delete log rows older than this many days.
        /// </summary>
        public int LogRetentionDays { get; set; }

        public bool showDebugInfo { get; set; }
        public string SerialNumber { get; set; }
        public int Version { get; set; }
    }
}
