using System;

namespace MelveVo.Plugin.Misc.BaseLinker
{
    /// <summary>
    /// Constants used by the BaseLinker plugin.</summary>
    public static class BaseLinkerDefaults
    {
        public const string ViewsPath = "~/Plugins/MelveVo.Plugin.Misc.BaseLinker/Views/";

        public const string ORDER_CARD_VIEW_PATH = ViewsPath + "OrderCard.cshtml";

        /// <summary>
        /// Connector version reported to BaseLinker in the "OK" response.</summary>
        public const string ConnectorVersion = @"1.00";

        public const string ConnectorPlatform = "nopCommerce";

        /// <summary>
        /// Highest "standard" version of the BaseLinker connector this plugin implements.</summary>
        public const int ConnectorStandard = 4;

        public const string OrderSystemName = "BaseLinker";

        // -----------------------------------------------------------------
        // Attribute keys
        // -----------------------------------------------------------------

        /// <summary>
        /// Prefix of the admin-page UI attributes.
        /// Keys take the form AdminPageAttributePrefix + ".Hide<Suffix>".
        /// </summary>
        public const string AdminPageAttributePrefix = "ZENDATRABaseLinkerPage";

        public const string HideLogSearchBlockAttribute = "ZENDATRABaseLinkerPage.HideLogSearchBlock";
        public const string HideOrderBlockAttribute = "ZENDATRABaseLinkerPage.HideOrderBlock";

        /// <summary>
        /// Customer attribute that shows the administrator details on the order card.</summary>
        public const string ZENDATRAIsAdminAttributeKey = "ZENDATRABaseLinkerPage.IsAdmin";

        /// <summary>
        /// Permission needed to see the order card.</summary>
        public const string AccessPermissionName = Nop.Services.Security.StandardPermission.Orders.ORDERS_VIEW;

        /// <summary>
        /// Shipment attribute holding the courier code.</summary>
        public const string ShipmentCourierAttribute = "MelveVo.BaseLinker.Courier";

        public const string ShipmentTrackingUrlAttribute = "MelveVo.BaseLinker.TrackingUrl";

        /// <summary>
        /// HttpContext.Items key that distinguishes an inbound connector order
        /// from a storefront order.
        /// </summary>
        public const string InboundContextKey = "MelveVo.BaseLinker.Inbound";

        // -----------------------------------------------------------------
        // Schedule task
        // -----------------------------------------------------------------

        public const string TaskType = "MelveVo.Plugin.Misc.BaseLinker.BaseLinkerTask";
        public const string TaskName = "BaseLinker (synchronization)";

        /// <summary>
        /// Schedule task interval in SECONDS.
        /// 300 s = 5 min.
        /// </summary>
        public const int TaskSeconds = 300;

        // -----------------------------------------------------------------
        // Connector endpoint
        // -----------------------------------------------------------------

        public const string ConnectorRouteName = "MelveVo.BaseLinker.Connector";

        /// <summary>
        /// Route name of the root-level compatibility handler for connector url "baselinker.php".
        /// </summary>
        public const string ConnectorPhpRouteName = "MelveVo.BaseLinker.ConnectorPhp";

        /// <summary>
        /// Route path of the connector endpoint.
        /// </summary>
        public const string ConnectorPath = "Plugins/BaseLinker/Connector";

        /// <summary>
        /// Single-segment dispatcher URL name: you may set just the store's domain (e.g.
        /// http://shop.example/baselinker.php) as the connector url.
        /// </summary>
        public const string ConnectorPhpPath = "baselinker.php";

        // -----------------------------------------------------------------
        // API operation defaults
        // -----------------------------------------------------------------

        public const int OrdersPageSize = 100;

        public const int ProductsPageSize = 1000;

        public const int MaxProductsDataIds = 100;

        /// <summary>
        /// Maximum number of elements accepted in one update call.
        /// </summary>
        public const int MaxUpdateElements = 1000;

        // -----------------------------------------------------------------
        // Request limits
        // -----------------------------------------------------------------

        public const int MaxRequestBodyLength = 4 * 1024 * 1024; // 4 MB
        public const int MaxFormValueCount = 20000;

        /// <summary>
        /// Brute-force block: after this many FAILED requests the
        /// store rejects everything for FailedAttemptsWindow.
        /// </summary>
        public const int MaxFailedAttempts = 10;

        /// <summary>
        /// Window for counting failed attempts.
        /// </summary>
        public static readonly TimeSpan FailedAttemptsWindow = TimeSpan.FromMinutes(5);

        // -----------------------------------------------------------------
        // getDeliveryMethods
        // -----------------------------------------------------------------

        public const int DeliveryMethodsLookbackDays = 180;

        /// <summary>
        /// Maximum length of the order comment.
        /// </summary>
        public const int MaxUserCommentsLength = 500;

        /// <summary>
        /// Maximum length of the logged request/response details.
        /// </summary>
        public const int MaxLoggedDetailsLength = 100000;

        public static readonly TimeSpan OrderLockTime = TimeSpan.FromSeconds(60);

        // The BaseLinker API endpoint is rate-limited; we pace outbound calls with a small gap
        // and pause before retrying.
        public static readonly TimeSpan MinApiRequestInterval = TimeSpan.FromMilliseconds(650);

        public static readonly TimeSpan RateLimitPause = TimeSpan.FromSeconds(60);

        // -----------------------------------------------------------------
        // Order status mapping (default nopCommerce ids)
        // -----------------------------------------------------------------

        public const int StatusPending = 10;
        public const int StatusProcessing = 20;
        public const int StatusShipped = 25;
        public const int StatusDelivered = 27;
        public const int StatusComplete = 30;
        public const int StatusCancelled = 40;

        // -----------------------------------------------------------------
        // Connector error responses (lower-case error_code naming of the connector protocol)
        // -----------------------------------------------------------------

        public const string ErrorNoPassword = "no_password";
        public const string ErrorIncorrectPassword = "incorrect_password";
        public const string ErrorTooManyAttempts = "too_many_attempts";
        public const string ErrorPluginDisabled = "plugin_disabled";
        public const string ErrorLicenseExpired = "license_expired";
        public const string ErrorNoAction = "no_action";
        public const string ErrorUnsupportedAction = "unsupported_action";
        public const string ErrorBadParameters = "bad_parameters";
        public const string ErrorOrderNotFound = "order_not_found";
        public const string ErrorProductNotFound = "product_not_found";
        public const string ErrorTestMode = "test_mode";
        public const string ErrorInternal = "internal_error";

        public const string SuccessStatus = "SUCCESS";

        public static class Localization
        {
            /// <summary>
            /// Order note added with a tracking number: {0} courier, {1} number, {2} tracking URL.</summary>
            public const string TrackingNumberPatternAdd = "Plugins.MelveVo.Plugin.Misc.BaseLinker.TrackingNumberAdded";
        }

        public const string LicenseExpiredText = @"The licence of the MelveVo BaseLinker Integration plugin has expired. Renew it on the plugin configuration page in nopCommerce.";

        /// <summary>Product page URL.</summary>
        public const string ProductUrl = @"https://www.plugin-vendor.example/nopbaselinker";

        /// <summary>Documentation URL.</summary>
        public const string DocumentationUrl = @"https://www.plugin-vendor.example/documentation-nopbaselinker";
        /// <summary>Licence server URL.</summary>
        public const string LicenseServerUrl = @"https://www.plugin-vendor.example/api/license";
        public const string ApiUrl = "https://api.baselinker.com/connector.php";
        public const string UserAgent = @"MelveVo-nopCommerce-BaseLinker/1.00";
        public const int ApiTimeoutSeconds = 30;
        public const int ApiListCacheMinutes = 60;
        public const int QueueBatchSize = 40;
        public const int QueueRetentionDays = 30;
        public static readonly TimeSpan QueueLockTime = TimeSpan.FromMinutes(10);

        /// <summary>
        /// BaseLinker field limits.
        /// </summary>
        public const int MaxPaymentCommentLength = 30;
        public const int MaxCourierCodeLength = 20;
        public const int MaxPackageNumberLength = 40;
        public static readonly int[] RetryDelaysMinutes = new[] { 5, 10, 15, 30, 60, 120, 240, 480 };
    }
}
