/*
 * Imports one BaseLinker order into nopCommerce as a complete order. OrderAddAsync validates the
 * request and runs OrderAddInternalAsync under a lock keyed by the BaseLinker id. That method
 * first returns any order already linked to the id, then resolves every product line to a catalog
 * product and builds the customer and addresses. It computes totals in the order currency and
 * stores them in the primary store currency. The order, its BaseLinker link, items, stock
 * adjustments and notes are written in that sequence, with optional order events published last.
 * All money conversion goes through the local ToPrimary function, which shares the rate computed
 * once per import.
 */
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Core.Events;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Customers;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Catalog;
using Nop.Core.Domain.Discounts;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Nop.Services.Discounts;
using Nop.Services.Localization;
using Nop.Core.Caching;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

/// <summary>
/// Implements BaseLinker connector actions for order creation and import.
/// </summary>
public class BaseLinkerOrderImportService : IBaseLinkerOrderImportService
{
    /// <summary>Address settings.</summary>
    private readonly AddressSettings _addressSettings;
    /// <summary>Currency settings (used for the primary store currency).</summary>
    private readonly CurrencySettings _currencySettings;
    private readonly IAddressService _addressService;
    /// <summary>
    /// Reads and writes BaseLinker order links, which back the duplicate checks, and the stored
    /// method records used to pick a payment plugin.
    /// </summary>
    private readonly IBaseLinkerRecordService _baseLinkerRecordService;
    private readonly ICountryService _countryService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly ICustomNumberFormatter _customNumberFormatter;
    private readonly IEventPublisher _eventPublisher;
    private readonly ILanguageService _languageService;
    /// <summary>
    /// Supplies the keyed lock taken per BaseLinker order id in OrderAddAsync.
    /// </summary>
    private readonly ILocker _locker;
    private readonly ILogger _logger;
    private readonly IOrderService _orderService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IProductAttributeFormatter _productAttributeFormatter;
    private readonly IProductAttributeService _productAttributeService;
    private readonly IProductService _productService;
    private readonly IStateProvinceService _stateProvinceService;
    private readonly TaxSettings _taxSettings;

    /// <summary>
    /// Initializes a new instance of the <see cref="BaseLinkerOrderImportService"/> class.
    /// </summary>
    /// <param name="addressSettings">Address settings.</param>
    /// <param name="currencySettings">Currency settings (used for primary store currency and exchange rate).</param>
    /// <param name="addressService">Address service.</param>
    /// <param name="recordService">BaseLinker order link and method record service.</param>
    /// <param name="countryService">Country service.</param>
    /// <param name="currencyService">Currency service.</param>
    /// <param name="customerService">Customer service.</param>
    /// <param name="customNumberFormatter">Order custom-number generator.</param>
    /// <param name="eventPublisher">Event publisher.</param>
    /// <param name="languageService">Language service.</param>
    /// <param name="locker">Lock used to serialize imports of the same order.</param>
    /// <param name="logger">Message logger.</param>
    /// <param name="orderService">Order service.</param>
    /// <param name="paymentPluginManager">Payment plugin manager.</param>
    /// <param name="productAttributeFormatter">Formatter for selected attribute labels.</param>
    /// <param name="productAttributeService">Attribute-combination lookup.</param>
    /// <param name="productService">Product service.</param>
    /// <param name="stateProvinceService">State/province service.</param>
    /// <param name="taxSettings">Store tax-display settings.</param>
    public BaseLinkerOrderImportService(AddressSettings addressSettings,
        CurrencySettings currencySettings,
        IAddressService addressService,
        IBaseLinkerRecordService recordService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        ICustomNumberFormatter customNumberFormatter,
        IEventPublisher eventPublisher,
        ILanguageService languageService,
        ILocker locker,
        ILogger logger,
        IOrderService orderService,
        IPaymentPluginManager paymentPluginManager,
        IProductAttributeFormatter productAttributeFormatter,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IStateProvinceService stateProvinceService,
        TaxSettings taxSettings)
    {
        _addressSettings = addressSettings;
        _currencySettings = currencySettings;
        _addressService = addressService;
        _baseLinkerRecordService = recordService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _customNumberFormatter = customNumberFormatter;
        _eventPublisher = eventPublisher;
        _languageService = languageService;
        _locker = locker;
        _logger = logger;
        _orderService = orderService;
        _paymentPluginManager = paymentPluginManager;
        _productAttributeFormatter = productAttributeFormatter;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _stateProvinceService = stateProvinceService;
        _taxSettings = taxSettings;
    }

    /// <summary>
    /// Validated product line resolved from BaseLinker input before order creation.
    /// </summary>
    private sealed class ResolvedOrderLine
    {
        /// <summary>Line name as supplied by BaseLinker.</summary>
        public string Name { get; set; } = string.Empty;

        /// <summary>Catalog SKU/code from BaseLinker, used for catalog lookup.</summary>
        public string Sku { get; set; } = string.Empty;

        /// <summary>Purchased quantity.</summary>
        public int Quantity { get; set; }

        /// <summary>Unit gross price.</summary>
        public decimal PriceGross { get; set; }

        /// <summary>Tax rate in percent.</summary>
        public decimal TaxRate { get; set; }

        /// <summary>Resolved nopCommerce product; null when no product was resolved.</summary>
        public Product Product { get; set; }

        /// <summary>Resolved attribute combination, when one was found.</summary>
        public ProductAttributeCombination Combination { get; set; }

        /// <summary>True when no product matched and the configured placeholder product should be used.</summary>
        public bool UsesPlaceholder { get; set; }

        /// <summary>Attribute name supplied by BaseLinker for the line.</summary>
        public string AttributeName { get; set; }

        /// <summary>Human-readable selected attribute labels supplied by BaseLinker.</summary>
        public string AttributeText { get; set; }
    }

    /// <summary>
    /// <inheritdoc cref="IBaseLinkerOrderImportService.OrderAddAsync(Store, BaseLinkerSettings, ConnectorRequest)"/>
    /// </summary>
    public virtual async Task<ConnectorResult> OrderAddAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request)
    {
        // Rejected before any lookup or lock, so a store in test mode writes nothing.
        if (settings.TestMode)
            throw new ConnectorException(BaseLinkerDefaults.ErrorTestMode, "Order import is disabled while test mode is on.");

        // Validation runs outside the lock so malformed requests never occupy the lock key; a
        // missing or unparseable id is zero or less and fails here.
        var baseLinkerId = request.GetLong("baselinker_id");
        if (baseLinkerId <= 0)
            throw new ConnectorException(BaseLinkerDefaults.ErrorBadParameters, "Missing or incorrect baselinker_id parameter.");

        // Only an empty products array is rejected here; lines with a zero quantity are dropped
        // later, in ResolveLinesAsync.
        var products = request.GetArray("products");
        if (!products.Any())
            throw new ConnectorException(BaseLinkerDefaults.ErrorBadParameters, "Order has no products.");

        // Assigned from inside the locked callback, so it stays null when the lock is never
        // obtained.
        ConnectorResult result = null;

        // Best-effort serialization against concurrent imports of the same BaseLinker order (retry up to 3 times).
        var lockTaken = false;
        // Three attempts 500 ms apart, so this call gives up rather than waiting out a concurrent
        // import of the same order. The key includes the BaseLinker id, so imports of different
        // orders never block each other.
        for (var attempt = 1; attempt <= 3 && !lockTaken; attempt++)
        {
            // Returns false without running the callback when the key is already held; the
            // two-minute value is passed as the lock's expiration time.
            lockTaken = await _locker.PerformActionWithLockAsync(
                $"BaseLinker.OrderImport.OrderAdd.{baseLinkerId}",
                TimeSpan.FromMinutes(2),
                async () => result = await OrderAddInternalAsync(store, settings, request, baseLinkerId, products));

            // No delay after the last attempt, since the loop ends anyway.
            if (!lockTaken && attempt < 3)
                await Task.Delay(500);
        }

        // Reaching this without a result means every attempt found the key taken, reported as an
        // internal error rather than as a duplicate.
        if (!lockTaken || result == null)
            throw new ConnectorException(BaseLinkerDefaults.ErrorInternal, $"Another import of BaseLinker order {baseLinkerId} is in progress.");

        return result;
    }

    /// <summary>
    /// Shared by the new-import path and both duplicate paths, so a repeated import returns the
    /// same response shape with the existing order id; the id is formatted with the invariant
    /// culture.
    /// </summary>
    private static ConnectorResult Success(int orderId, string summary)
        => new()
        {
            Response = new JObject { ["order_id"] = orderId.ToString(CultureInfo.InvariantCulture) },
            Count = 1,
            OrderId = orderId,
            LogType = BaseLinkerLogType.OrderAdd,
            IsWrite = true,
            Summary = summary
        };

    /// <summary>
    /// Reads and normalizes one BaseLinker customer-delivery address block to nopCommerce address model.
    /// </summary>
    /// <param name="request">Request with BaseLinker payload fields.</param>
    /// <param name="prefix">Field prefix (invoice or delivery).</param>
    /// <param name="email">E-mail used for both customer and address fallback fields.</param>
    /// <param name="phone">Phone used for both customer and address fallback fields.</param>
    /// <returns>Mapped nopCommerce address entity.</returns>
    private async Task<Address> BuildAddressAsync(ConnectorRequest request, string prefix, string email, string phone)
    {
        // Splits the full name at the last space: "Anna Maria Nowak" gives first name "Anna Maria"
        // and last name "Nowak". A name without spaces becomes the first name with an empty last
        // name. After Trim the index cannot be 0, so the > 0 test only excludes -1.
        var name = (request.Get(prefix + "fullname") ?? string.Empty).Trim();
        var split = name.LastIndexOf(' ');
        var firstName = split > 0 ? name[..split].Trim() : name;
        var lastName = split > 0 ? name[(split + 1)..].Trim() : string.Empty;

        // The country is looked up only by two-letter ISO code; an unknown or missing code leaves
        // CountryId null.
        var countryCode = request.Get(prefix + "country_code")?.Trim();
        var country = string.IsNullOrEmpty(countryCode) ? null : await _countryService.GetCountryByTwoLetterIsoCodeAsync(countryCode);

        // The state is looked up only when a country was resolved, because abbreviations are
        // matched within that country's id.
        var stateCode = request.GetFirst(prefix + "state_code", prefix + "state");
        var stateProvince = string.IsNullOrEmpty(stateCode) || country is null
            ? null
            : await _stateProvinceService.GetStateProvinceByAbbreviationAsync(stateCode, country.Id);

        var address1 = request.Get(prefix + "address")?.Trim();
        // The address is only built here, not saved, because the caller inserts it. E-mail and
        // phone come from the order-level fields rather than from the address block.
        return new Address
        {
            FirstName = CommonHelper.EnsureMaximumLength(firstName, 400),
            LastName = CommonHelper.EnsureMaximumLength(lastName, 400),
            Email = email,
            Company = request.Get(prefix + "company")?.Trim(),
            CountryId = country?.Id,
            StateProvinceId = stateProvince?.Id,
            City = request.Get(prefix + "city")?.Trim(),
            Address1 = address1,
            ZipPostalCode = request.Get(prefix + "postcode")?.Trim(),
            PhoneNumber = phone,
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>Resolves BaseLinker order products to existing catalog items.</summary>
    private async Task<List<ResolvedOrderLine>> ResolveLinesAsync(JArray products, BaseLinkerSettings settings)
    {
        // Resolves each line in order: product_id, then variant_id, then SKU on combinations, then
        // SKU on products, then the placeholder product.
        var lines = new List<ResolvedOrderLine>();
        var errors = new List<string>();
        // Loaded at most once per import and reused for every unresolved line.
        Product placeholder = null;

        foreach (var item in products)
        {
            var line = new ResolvedOrderLine
            {
                Name = ConnectorRequest.GetString(item, "name")?.Trim() ?? string.Empty,
                Sku = ConnectorRequest.GetString(item, "sku")?.Trim() ?? string.Empty
            };

            // Quantity accepts an integer or a decimal string: "2.7" fails the integer parse and
            // truncates to 2, and a missing value gives 0.
            line.Quantity = ConnectorRequest.ParseInt(ConnectorRequest.GetString(item, "quantity"))
                ?? (int)(ConnectorRequest.ParseDecimal(ConnectorRequest.GetString(item, "quantity")) ?? 0);
            line.PriceGross = ConnectorRequest.ParseDecimal(ConnectorRequest.GetString(item, "price_brutto")) ?? 0;
            // Missing prices become 0, and negative tax rates are clamped to 0, which later means
            // no tax is split off the price.
            line.TaxRate = Math.Max(0, ConnectorRequest.ParseDecimal(ConnectorRequest.GetString(item, "tax_rate")) ?? 0);

            line.AttributeName = ConnectorRequest.GetString(item, "attribute_name")?.Trim();

            // Lines with a zero or negative quantity are skipped silently rather than reported.
            // The skip comes after attribute_name is read but before any catalog lookup.
            if (line.Quantity <= 0)
                continue;

            // Bundle attributes become the line's human-readable attribute text.
            if (item is JObject itemObject &&
                itemObject.GetValue("bundle", StringComparison.OrdinalIgnoreCase) is JArray bundle &&
                bundle.Any())
            {
                // Each bundle entry becomes "name: value". Trimming spaces and colons turns ":
                // Red" into "Red", and turns an entry with neither part into an empty string,
                // which is filtered out. Two entries give "Color: Red, Size: M".
                line.AttributeText = string.Join(", ", bundle
                    .Select(attribute => $"{ConnectorRequest.GetString(attribute, "bundle_attribute_name")}: {ConnectorRequest.GetString(attribute, "bundle_attribute_value")}".Trim(' ', ':'))
                    .Where(text => !string.IsNullOrWhiteSpace(text)));
            }

            // Unparseable ids become 0, and a 0 id skips its lookup.
            var productId = ConnectorRequest.ParseInt(ConnectorRequest.GetString(item, "product_id")) ?? 0;
            var combinationId = ConnectorRequest.ParseInt(ConnectorRequest.GetString(item, "variant_id")) ?? 0;

            if (productId > 0)
            {
                var product = await _productService.GetProductByIdAsync(productId);
                // Deleted products are treated as not found.
                line.Product = product is { Deleted: false } ? product : null;
            }

            // A BaseLinker "variant" is the nopCommerce attribute combination.
            if (combinationId > 0)
            {
                var combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(combinationId);
                // A combination is accepted only if it belongs to the product already resolved
                // from product_id, or if no product was resolved, in which case its own product is
                // loaded. A combination of a different product is ignored, and the line keeps the
                // product_id match without a combination.
                if (combination != null && (line.Product == null || combination.ProductId == line.Product.Id))
                {
                    line.Combination = combination;
                    line.Product ??= await _productService.GetProductByIdAsync(combination.ProductId) is { Deleted: false } resolved ? resolved : null;
                }
            }

            // SKU is used only when neither id produced a product. Combination SKUs are tried
            // first so the exact variant is kept, then plain product SKUs.
            if (line.Product == null && !string.IsNullOrEmpty(line.Sku))
            {
                var bySku = await _productAttributeService.GetProductAttributeCombinationBySkuAsync(line.Sku);
                if (bySku != null)
                {
                    var product = await _productService.GetProductByIdAsync(bySku.ProductId);
                    if (product is { Deleted: false })
                    {
                        line.Product = product;
                        line.Combination = bySku;
                    }
                }

                if (line.Product == null)
                {
                    var bySkuProduct = await _productService.GetProductBySkuAsync(line.Sku);
                    line.Product = bySkuProduct is { Deleted: false } ? bySkuProduct : null;
                }
            }

            // An unresolved line falls back to the configured placeholder product when that
            // product exists and is not deleted. Otherwise the line is recorded as an error and
            // the loop continues, so every unmapped product is reported together.
            if (line.Product == null)
            {
                if (settings.OrderAddPlaceholderProductId > 0)
                {
                    placeholder ??= await _productService.GetProductByIdAsync(settings.OrderAddPlaceholderProductId);
                    if (placeholder is { Deleted: false })
                    {
                        line.Product = placeholder;
                        line.UsesPlaceholder = true;
                    }
                }

                if (line.Product == null)
                {
                    errors.Add($"'{line.Name}' (product {productId}, variant {combinationId}, SKU {line.Sku})");
                    continue;
                }
            }

            lines.Add(line);
        }

        // Any unmapped line fails the whole import before anything is written, because the caller
        // resolves lines before creating the customer, addresses or order.
        if (errors.Any())
            throw new ConnectorException(BaseLinkerDefaults.ErrorProductNotFound,
                "Unable to map BaseLinker product(s) to the catalog: " + string.Join("; ", errors) +
                ". Create the products (or set up a placeholder product) and retry the import.");

        // Reached when every line had a non-positive quantity.
        if (!lines.Any())
            throw new ConnectorException(BaseLinkerDefaults.ErrorBadParameters, "Order has no billable products.");

        return lines;
    }

    /// <summary>
    /// Maps a BaseLinker payment method id to an installed payment plugin's system name, using the
    /// stored method record whose key must match that plugin. An unknown id, a non-payment record,
    /// a blank key or no matching plugin each fall back to PluginLog.SystemName.
    /// </summary>
    private async Task<string> ResolveSystemNameAsync(int paymentMethodId)
    {
        var method = await _baseLinkerRecordService.GetMethodByIdAsync(paymentMethodId);
        if (method is null || method.Kind != MethodKind.Payment || string.IsNullOrWhiteSpace(method.MethodKey))
            return PluginLog.SystemName;

        // Matched case-insensitively, but the plugin's own casing is returned.
        var plugin = (await _paymentPluginManager.LoadAllPluginsAsync())
            .FirstOrDefault(item => item.PluginDescriptor.SystemName.Equals(method.MethodKey, StringComparison.OrdinalIgnoreCase));

        return plugin?.PluginDescriptor.SystemName ?? PluginLog.SystemName;
    }

    /// <summary>Creates the nopCommerce order for a BaseLinker order, or returns the order already imported for it.</summary>
    private async Task<ConnectorResult> OrderAddInternalAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request, long baseLinkerId, JArray products)
    {
        // First duplicate check: an earlier import of this BaseLinker id returns its order instead
        // of creating another. If that order was deleted, a new order is created and a new link is
        // inserted for it.
        var existingLink = await _baseLinkerRecordService.GetImportedLinkByBaseLinkerIdAsync(baseLinkerId);
        if (existingLink != null)
        {
            var existingOrder = await _orderService.GetOrderByIdAsync(existingLink.OrderId);
            if (existingOrder is { Deleted: false })
                return Success(existingOrder.Id, $"BaseLinker order {baseLinkerId} was already imported as order {existingOrder.Id}.");
        }

        // Second duplicate check: when BaseLinker names an existing order of this store that
        // already has a link, that order is returned as the result.
        var shopOrderId = ConnectorRequest.ParseInt(request.Get("previous_order_id")) ?? 0;
        if (shopOrderId > 0)
        {
            var shopOrder = await _orderService.GetOrderByIdAsync(shopOrderId);
            var alreadyLinked = shopOrder is { Deleted: false } && shopOrder.StoreId == store.Id &&
                await _baseLinkerRecordService.GetLinkByOrderIdAsync(shopOrderId) != null;
            if (alreadyLinked)
                return Success(shopOrder.Id, $"BaseLinker order {baseLinkerId} is already linked to order {shopOrder.Id}.");
        }

        // Lines are resolved before any insert, so a mapping error leaves no guest customer,
        // address or order behind.
        var lines = await ResolveLinesAsync(products, settings);

        var email = request.Get("email")?.Trim() ?? string.Empty;
        var phone = request.Get("phone")?.Trim() ?? string.Empty;

        Customer customer = null;
        // Only a non-deleted registered customer with the same e-mail is reused. Otherwise, and
        // whenever the setting is off or the e-mail is empty, a new guest customer is created for
        // each import.
        if (settings.OrderAddAssignToRegisteredCustomer && !string.IsNullOrEmpty(email))
        {
            var registered = await _customerService.GetCustomerByEmailAsync(email);
            if (registered is { Deleted: false } && await _customerService.IsRegisteredAsync(registered, true))
                customer = registered;
        }

        customer ??= await _customerService.InsertGuestCustomerAsync();

        // Falls back to the delivery block when the invoice block has neither a name nor a
        // company.
        var billingAddress = await BuildAddressAsync(request, "invoice_", email, phone);
        if (string.IsNullOrWhiteSpace(billingAddress.FirstName) && string.IsNullOrWhiteSpace(billingAddress.Company))
            billingAddress = await BuildAddressAsync(request, "delivery_", email, phone);
        var shippingAddress = await BuildAddressAsync(request, "delivery_", email, phone);

        // Billing and shipping are inserted as two separate address rows even when their content
        // matches, so the order gets an id for each.
        await _addressService.InsertAddressAsync(billingAddress);
        await _addressService.InsertAddressAsync(shippingAddress);

        var pointName = request.Get("delivery_point_name")?.Trim();
        var pointId = request.Get("delivery_point_id")?.Trim();
        var shippingMethod = request.Get("delivery_method")?.Trim();
        // A missing method name becomes "BaseLinker". Method "Courier" with point id "P12" and
        // name "Kiosk" becomes "Courier (P12 Kiosk)"; with only the id it becomes "Courier (P12)",
        // because the joined text is trimmed.
        if (string.IsNullOrEmpty(shippingMethod))
            shippingMethod = "BaseLinker";
        if (!string.IsNullOrEmpty(pointName) || !string.IsNullOrEmpty(pointId))
            shippingMethod = shippingMethod + " (" + (pointId + " " + pointName).Trim() + ")";

        // The primary currency must exist with a non-zero rate, because its rate is the divisor of
        // the conversion rate below.
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        if (primaryCurrency == null || primaryCurrency.Rate == 0)
            throw new NopException("Primary store currency is not configured.");

        var currencyCode = request.Get("currency")?.Trim();
        if (string.IsNullOrEmpty(currencyCode))
            currencyCode = primaryCurrency.CurrencyCode;

        var orderCurrency = await _currencyService.GetCurrencyByCodeAsync(currencyCode);
        // currencyRate is the order currency's rate relative to the primary one. With primary rate
        // 1 and order rate 0.25 it is 0.25, so ToPrimary turns 10.00 into 40.0000. An unknown code
        // or a non-positive rate gives 1, storing amounts unconverted; an unknown code is also
        // mentioned in a note.
        var currencyRate = orderCurrency != null && orderCurrency.Rate > 0 ? orderCurrency.Rate / primaryCurrency.Rate : 1;

        // Shipping is taxed at the highest line rate. These sums stay in the order currency and
        // are converted only when written to the order. One line of 2 × 123.00 at 23% gives
        // subtotals of 246.00 gross and 200.00 net.
        var shippingTaxRate = lines.Max(line => line.TaxRate);
        var shippingInclTax = Math.Max(0, request.GetDecimal("delivery_price") ?? 0);
        var shippingExclTax = NetFromGross(shippingInclTax, shippingTaxRate);
        var subtotalInclTax = lines.Sum(line => line.PriceGross * line.Quantity);
        var subtotalExclTax = lines.Sum(line => NetFromGross(line.PriceGross, line.TaxRate) * line.Quantity);
        var orderTotal = subtotalInclTax + shippingInclTax;

        // Tax amounts are grouped per rate in primary currency and sorted by rate, ascending;
        // AddTaxRate leaves zero rates out.
        var taxRates = new SortedDictionary<decimal, decimal>();
        foreach (var line in lines)
            AddTaxRate(line.TaxRate, ToPrimary((line.PriceGross - NetFromGross(line.PriceGross, line.TaxRate)) * line.Quantity));
        AddTaxRate(shippingTaxRate, ToPrimary(shippingInclTax - shippingExclTax));

        // Each entry is written as rate, colon, amount, then a semicolon and spaces. Invariant
        // formatting keeps a point as the decimal separator.
        var taxRatesText = taxRates.Aggregate(string.Empty, (current, next) =>
            $"{current}{next.Key.ToString(CultureInfo.InvariantCulture)}:{next.Value.ToString(CultureInfo.InvariantCulture)};   ");

        // Only the two configured BaseLinker status ids map to Complete or Cancelled; any other or
        // missing status_id gives Processing.
        var orderStatus = (ConnectorRequest.ParseInt(request.Get("status_id")) ?? 0) switch
        {
            BaseLinkerDefaults.StatusComplete => OrderStatus.Complete,
            BaseLinkerDefaults.StatusCancelled => OrderStatus.Cancelled,
            _ => OrderStatus.Processing
        };

        var paid = request.GetFlag("paid");
        // Placeholder lines count with the placeholder product's ship-enabled flag.
        var shipEnabled = lines.Any(line => line.Product.IsShipEnabled);
        var paymentMethodSystemName = await ResolveSystemNameAsync(ConnectorRequest.ParseInt(request.Get("payment_method_id")) ?? 0);

        // Uses the store's default language, else the first language available for the store, else
        // 0.
        var languageId = store.DefaultLanguageId;
        if (languageId <= 0)
            languageId = (await _languageService.GetAllLanguagesAsync(false, store.Id)).FirstOrDefault()?.Id ?? 0;

        var now = DateTime.UtcNow;
        // The order is built directly, not through checkout processing: discounts, fees and
        // refunds are zero, and every amount passes through ToPrimary. CustomOrderNumber stays
        // empty until the order has an id.
        var order = new Order
        {
            StoreId = store.Id,
            OrderGuid = Guid.NewGuid(),
            CustomerId = customer.Id,
            CustomerLanguageId = languageId,
            CustomerTaxDisplayType = _taxSettings.TaxDisplayType,
            CustomerIp = "127.0.0.1",
            OrderSubtotalInclTax = ToPrimary(subtotalInclTax),
            OrderSubtotalExclTax = ToPrimary(subtotalExclTax),
            OrderSubTotalDiscountInclTax = 0,
            OrderSubTotalDiscountExclTax = 0,
            OrderShippingInclTax = ToPrimary(shippingInclTax),
            OrderShippingExclTax = ToPrimary(shippingExclTax),
            PaymentMethodAdditionalFeeInclTax = 0,
            PaymentMethodAdditionalFeeExclTax = 0,
            TaxRates = taxRatesText,
            OrderTax = ToPrimary(subtotalInclTax - subtotalExclTax + shippingInclTax - shippingExclTax),
            OrderTotal = ToPrimary(orderTotal),
            RefundedAmount = 0,
            OrderDiscount = 0,
            CheckoutAttributeDescription = string.Empty,
            CheckoutAttributesXml = string.Empty,
            CustomerCurrencyCode = orderCurrency?.CurrencyCode ?? currencyCode,
            CurrencyRate = currencyRate,
            AffiliateId = 0,
            OrderStatus = orderStatus,
            PaymentMethodSystemName = paymentMethodSystemName,
            PaymentStatus = paid ? PaymentStatus.Paid : PaymentStatus.Pending,
            PaidDateUtc = paid ? now : null,
            BillingAddressId = billingAddress.Id,
            ShippingAddressId = shippingAddress.Id,
            ShippingStatus = shipEnabled ? ShippingStatus.NotYetShipped : ShippingStatus.ShippingNotRequired,
            ShippingMethod = CommonHelper.EnsureMaximumLength(shippingMethod, 400),
            PickupInStore = false,
            ShippingRateComputationMethodSystemName = "BaseLinker",
            CustomValuesXml = null,
            VatNumber = request.Get("invoice_nip")?.Trim() ?? string.Empty,
            CreatedOnUtc = now,
            CustomOrderNumber = string.Empty
        };

        // The insert assigns order.Id, which the link, custom number, items and notes below all
        // depend on.
        await _orderService.InsertOrderAsync(order);

        // This link is what the duplicate check at the start of a later import of the same
        // BaseLinker id finds. Marketplace fields are cut to fixed maximum lengths.
        await _baseLinkerRecordService.InsertLinkAsync(new BaseLinkerOrderLink
        {
            OrderId = order.Id,
            StoreId = store.Id,
            Direction = OrderLinkDirection.Imported,
            BaseLinkerOrderId = baseLinkerId,
            MarketplaceName = CommonHelper.EnsureMaximumLength(request.Get("order_source")?.Trim(), 100),
            MarketplaceAccount = CommonHelper.EnsureMaximumLength(request.Get("order_source_info")?.Trim(), 200),
            MarketplaceTransactionId = CommonHelper.EnsureMaximumLength(request.Get("external_order_id")?.Trim(), 200),
            ClientLogin = CommonHelper.EnsureMaximumLength(request.Get("user_login")?.Trim(), 200),
            CreatedOnUtc = now
        });

        // The custom number is generated from the saved order and written back with a second
        // update.
        order.CustomOrderNumber = _customNumberFormatter.GenerateOrderCustomNumber(order);
        await _orderService.UpdateOrderAsync(order);

        // An explicit reduce_stock value overrides the plugin setting, and a cancelled order never
        // reduces stock.
        var reduceStockValue = request.Get("reduce_stock")?.Trim();
        var reduceStock = orderStatus != OrderStatus.Cancelled &&
            (string.IsNullOrEmpty(reduceStockValue) ? settings.OrderAddReduceStock : ConnectorRequest.IsTrue(reduceStockValue));

        foreach (var line in lines)
        {
            var product = line.Product;
            // Placeholder lines carry no attributes XML, so no combination is stored or used for
            // stock on them.
            var attributesXml = line.UsesPlaceholder ? null : line.Combination?.AttributesXml;

            string attributeDescription;
            // Placeholder items show the BaseLinker name, plus any bundle text in parentheses,
            // because the product itself does not identify what was bought. Real combinations are
            // described from their XML; lines without one use the bundle text.
            if (line.UsesPlaceholder)
                attributeDescription = string.IsNullOrEmpty(line.AttributeText) ? line.Name : line.Name + " (" + line.AttributeText + ")";
            else if (!string.IsNullOrEmpty(attributesXml))
                attributeDescription = await _productAttributeFormatter.FormatAttributesAsync(product, attributesXml, customer, store, "<br />", true, true, true, true, true);
            else
                attributeDescription = line.AttributeText ?? string.Empty;

            // Line totals are multiplied in the order currency first and then converted, each
            // rounded separately to four decimals. 123.00 gross at 23% gives a unit price of
            // 100.00 excluding tax.
            var unitPriceExclTax = NetFromGross(line.PriceGross, line.TaxRate);
            await _orderService.InsertOrderItemAsync(new OrderItem
            {
                OrderItemGuid = Guid.NewGuid(),
                OrderId = order.Id,
                ProductId = product.Id,
                UnitPriceInclTax = ToPrimary(line.PriceGross),
                UnitPriceExclTax = ToPrimary(unitPriceExclTax),
                PriceInclTax = ToPrimary(line.PriceGross * line.Quantity),
                PriceExclTax = ToPrimary(unitPriceExclTax * line.Quantity),
                OriginalProductCost = product.ProductCost,
                AttributeDescription = attributeDescription,
                AttributesXml = attributesXml,
                Quantity = line.Quantity,
                DiscountAmountInclTax = 0,
                DiscountAmountExclTax = 0,
                DownloadCount = 0,
                IsDownloadActivated = false,
                LicenseDownloadId = 0,
                ItemWeight = product.Weight,
                RentalStartDateUtc = null,
                RentalEndDateUtc = null
            });

            // Stock is adjusted with the combination XML, so combination-tracked inventory is
            // reduced on the matching combination; placeholder lines are skipped.
            if (reduceStock && !line.UsesPlaceholder)
                await _productService.AdjustInventoryAsync(product, -line.Quantity, attributesXml ?? string.Empty, $"BaseLinker import {baseLinkerId}");
        }

        // The first note always summarizes source fields and comments. It also says when the
        // currency was unknown or stock was not reduced.
        var comments = request.Get("user_comments")?.Trim();
        var notes = new List<string>
        {
            $"Imported from BaseLinker order {baseLinkerId} (source: {request.Get("order_source")}, account: {request.Get("order_source_info")}, login: {request.Get("user_login")}, transaction: {request.Get("external_order_id")}). " +
            $"Comments: {comments}{(ConnectorRequest.IsTrue(request.Get("want_invoice")) ? " (invoice requested)" : string.Empty)}. Shipping: {shippingMethod}." +
            (orderCurrency == null ? " Currency " + currencyCode + " is not configured in the store." : string.Empty) +
            (reduceStock ? string.Empty : " Stock was not reduced.")
        };

        // Each of these optional fields gets its own note, but only when it is non-empty.
        foreach (var key in new[] { "extra_field_1", "extra_field_2", "admin_comments", "delivery_package_module" })
        {
            var value = request.Get(key)?.Trim();
            if (!string.IsNullOrEmpty(value))
                notes.Add("BaseLinker " + key + ": " + value);
        }

        // Per-line attribute names are gathered into a single note, such as "Shirt - Red XL; Mug -
        // Blue".
        var lineNotes = lines
            .Where(line => !string.IsNullOrEmpty(line.AttributeName))
            .Select(line => line.Name + " - " + line.AttributeName)
            .ToList();
        if (lineNotes.Any())
            notes.Add("Product attributes: " + string.Join("; ", lineNotes));

        // Every note is internal; none is shown to the customer.
        foreach (var note in notes)
        {
            await _orderService.InsertOrderNoteAsync(new OrderNote
            {
                OrderId = order.Id,
                Note = note,
                DisplayToCustomer = false,
                CreatedOnUtc = DateTime.UtcNow
            });
        }

        // Events are published after all data is saved. A failure is logged and swallowed, so the
        // import still reports success for the stored order.
        if (settings.OrderAddPublishEvents)
        {
            try
            {
                await _eventPublisher.PublishAsync(new OrderPlacedEvent(order));
                // OrderPaidEvent follows OrderPlacedEvent only for orders imported as paid.
                if (order.PaymentStatus == PaymentStatus.Paid)
                    await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
            }
            catch (Exception exception)
            {
                await _logger.ErrorAsync($"{PluginLog.SystemName}: publishing events for order {order.Id} failed: {exception.Message}", exception);
            }
        }

        // The summary total is the gross sum in the order currency, not the converted value stored
        // on the order.
        return Success(order.Id,
            $"BaseLinker order {baseLinkerId} ({request.Get("order_source")}) imported as order {order.CustomOrderNumber} (ID {order.Id}), {lines.Count} line(s), total {orderTotal.ToString(CultureInfo.InvariantCulture)} {currencyCode}, {(paid ? "paid" : "unpaid")}.");

        // Captures currencyRate: dividing by it turns order-currency amounts into primary-currency
        // amounts, rounded to four decimals.
        decimal ToPrimary(decimal amount) => Math.Round(amount / currencyRate, 4);

        // Accumulates tax per rate into the captured taxRates dictionary; zero rates are skipped,
        // so untaxed lines add no entry.
        void AddTaxRate(decimal rate, decimal amount)
        {
            if (rate <= 0)
                return;

            taxRates[rate] = (taxRates.TryGetValue(rate, out var current) ? current : 0) + amount;
        }

        // Removes tax from a gross amount: 123 at 23% gives 123 / 1.23 = 100, and a zero rate
        // returns the gross unchanged.
        static decimal NetFromGross(decimal gross, decimal rate)
            => rate > 0 ? gross / (1 + rate / 100) : gross;
    }
}
