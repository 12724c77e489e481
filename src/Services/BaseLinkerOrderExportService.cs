/*
 * Turns a nopCommerce order into the ConnectorOrder payload that BaseLinker's connector calls
 * receive, and answers the connector's status, delivery-method and payment-method list requests.
 * PrepareOrderAsync first resolves the catalog language and the currency rate, because every name
 * and amount depends on them. It then maps the billing, shipping and pickup addresses, the tax
 * number, the pickup point and the payment and delivery data, and finally calls
 * BuildOrderProductsAsync. That method rescales line prices by the rate and reconciles them with
 * the order total. Method ids come from the record service, and the list endpoints register names
 * through it. The service instance also holds a payment-name cache and a lazily looked-up kilogram
 * measure.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Data;
using Nop.Services.Attributes;
using Nop.Services.Catalog;
using Nop.Services.Common;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Newtonsoft.Json.Linq;
namespace MelveVo.Plugin.Misc.BaseLinker.Services;

/// <summary>
/// BaseLinker order export service implementation.
/// </summary>
public partial class BaseLinkerOrderExportService : IBaseLinkerOrderExportService
{
    #region Fields

    private readonly CurrencySettings _currencySettings;
    private readonly IAddressService _addressService;
    private readonly IAttributeFormatter<CheckoutAttribute, CheckoutAttributeValue> _checkoutAttributeFormatter;
    private readonly IAttributeParser<AddressAttribute, AddressAttributeValue> _addressAttributeParser;
    private readonly IBaseLinkerLogService _logService;
    private readonly IBaseLinkerRecordService _recordService;
    private readonly ICountryService _countryService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly IGenericAttributeService _genericAttributeService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly IMeasureService _measureService;
    private readonly IOrderService _orderService;
    private readonly IPaymentPluginManager _paymentPluginManager;
    private readonly IProductAttributeFormatter _productAttributeFormatter;
    private readonly IProductAttributeParser _productAttributeParser;
    private readonly IProductAttributeService _productAttributeService;
    private readonly IProductService _productService;
    private readonly IRepository<BaseLinkerOrderLink> _linkRepository;
    private readonly IRepository<Order> _orderRepository;
    private readonly IShippingMethodsService _shippingMethodsService;
    private readonly IStateProvinceService _stateProvinceService;
    /// <summary>
    /// Maps a payment system name to its display name, filled by GetPaymentMethodNameAsync. Lookups
    /// ignore case, so "A.B" and "a.b" share an entry. Entries last as long as this service
    /// instance.
    /// </summary>
    private readonly Dictionary<string, string> _paymentMethodNameCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds the weight measure found for the "kg" keyword; it may stay null when no such measure
    /// exists.
    /// </summary>
    private MeasureWeight _primaryWeightMeasure;
    /// <summary>
    /// Kept separately from _primaryWeightMeasure because a null lookup result is a valid outcome.
    /// Without this flag, a missing "kg" measure would be queried again on every line item.
    /// </summary>
    private bool _primaryWeightMeasureResolved;
    #endregion

    #region Constructors

    /// <summary>
    /// Initializes a new instance of the <see cref="BaseLinkerOrderExportService" /> class.
    /// </summary>
    /// <param name="currencySettings">Currency settings.</param>
    /// <param name="addressService">Nop commerce address service.</param>
    /// <param name="checkoutAttributeFormatter">Checkout attribute formatter.</param>
    /// <param name="addressAttributeParser">Address attribute parser.</param>
    /// <param name="logService">BaseLinker log service.</param>
    /// <param name="recordService">BaseLinker record service.</param>
    /// <param name="countryService">Country service.</param>
    /// <param name="currencyService">Currency service.</param>
    /// <param name="customerService">Customer service.</param>
    /// <param name="genericAttributeService">Generic attribute service.</param>
    /// <param name="languageService">Language service.</param>
    /// <param name="localizationService">Localization service.</param>
    /// <param name="measureService">Measure service.</param>
    /// <param name="orderService">Order service.</param>
    /// <param name="paymentPluginManager">Payment plugin manager.</param>
    /// <param name="productAttributeFormatter">Product attribute formatter.</param>
    /// <param name="productAttributeParser">Product attribute parser.</param>
    /// <param name="productAttributeService">Product attribute service.</param>
    /// <param name="productService">Product service.</param>
    /// <param name="linkRepository">Order link repository.</param>
    /// <param name="orderRepository">Order repository.</param>
    /// <param name="shippingMethodsService">Shipping methods service.</param>
    /// <param name="stateProvinceService">State/province service.</param>
    public BaseLinkerOrderExportService(CurrencySettings currencySettings,
        IAddressService addressService,
        IAttributeFormatter<CheckoutAttribute, CheckoutAttributeValue> checkoutAttributeFormatter,
        IAttributeParser<AddressAttribute, AddressAttributeValue> addressAttributeParser,
        IBaseLinkerLogService logService,
        IBaseLinkerRecordService recordService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        IGenericAttributeService genericAttributeService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        IMeasureService measureService,
        IOrderService orderService,
        IPaymentPluginManager paymentPluginManager,
        IProductAttributeFormatter productAttributeFormatter,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IRepository<BaseLinkerOrderLink> linkRepository,
        IRepository<Order> orderRepository,
        IShippingMethodsService shippingMethodsService,
        IStateProvinceService stateProvinceService)
    {
        // Only stores the injected services; no lookup runs here, so the cache and the weight
        // measure start empty for each instance.
        _currencySettings = currencySettings;
        _addressService = addressService;
        _checkoutAttributeFormatter = checkoutAttributeFormatter;
        _addressAttributeParser = addressAttributeParser;
        _logService = logService;
        _recordService = recordService;
        _countryService = countryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _genericAttributeService = genericAttributeService;
        _languageService = languageService;
        _localizationService = localizationService;
        _measureService = measureService;
        _orderService = orderService;
        _paymentPluginManager = paymentPluginManager;
        _productAttributeFormatter = productAttributeFormatter;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _linkRepository = linkRepository;
        _orderRepository = orderRepository;
        _shippingMethodsService = shippingMethodsService;
        _stateProvinceService = stateProvinceService;
    }
    #endregion

    #region Static members

    /// <summary>
    /// Converts a nullable UTC date to Unix timestamp.
    /// </summary>
    /// <param name="dateUtc">Date and time value in UTC.</param>
    /// <returns>Unix timestamp or 0 if the value is not available.</returns>
    public static long ToUnixTime(DateTime? dateUtc)
    {
        // SpecifyKind forces UTC, so the DateTimeOffset gets a zero offset even when the stored
        // Kind is Unspecified, which the constructor would otherwise treat as local time. For
        // example, 1970-01-01 00:01:00 gives 60. Null gives 0, which callers send as "no date".
        return dateUtc.HasValue ? new DateTimeOffset(DateTime.SpecifyKind(dateUtc.Value, DateTimeKind.Utc)).ToUnixTimeSeconds() : 0;
    }

    /// <summary>
    /// Splits a comma or semicolon separated list into normalized values.
    /// </summary>
    /// <param name="value">Raw list value.</param>
    /// <returns>Normalized items.</returns>
    public static IList<string> SplitList(string value)
    {
        // Null becomes an empty list. Entries are trimmed and entries that are empty after
        // trimming are dropped, so " a, b;;c ; " gives ["a", "b", "c"]. Order and duplicates are
        // kept.
        return (value ?? string.Empty).Split([',', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
    }

    /// <summary>
    /// Reads the configured order status ids that count as exportable.
    /// </summary>
    private static IList<int> ResolveExportStatusIds(BaseLinkerSettings settings)
    {
        // Values that ConnectorRequest.ParseInt cannot turn into a number come back as null and
        // are dropped, so "10, x, 20" yields [10, 20].
        var resolved = SplitList(settings.ExportOrderStatusIds)
            .Select(ConnectorRequest.ParseInt)
            .Where(id => id.HasValue)
            .Select(id => id.Value)
            .ToList();

        // When the setting is empty or holds no valid number, Pending, Processing and Complete are
        // used instead, so a bad setting never selects no orders at all.
        return resolved.Any()
            ? resolved
            : [(int)OrderStatus.Pending, (int)OrderStatus.Processing, (int)OrderStatus.Complete];
    }

    private static bool MatchesCodPaymentMethod(BaseLinkerSettings settings, string paymentMethodSystemName)
    {
        // A blank system name never counts as cash on delivery.
        if (string.IsNullOrWhiteSpace(paymentMethodSystemName))
            return false;

        // The order's name is trimmed and compared case-insensitively with each configured entry.
        // For example, " payments.cod" matches a setting of "Payments.Cod;Other".
        return SplitList(settings.CodPaymentMethodSystemNames)
            .Contains(paymentMethodSystemName.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Flattens an address into the text fields the payload uses, with contact data grouped in a
    /// nested tuple. A null address yields empty strings everywhere, so callers can read any field
    /// without null checks.
    /// </summary>
    private async Task<(string FullName, string Company, string Address, string City, string PostCode, string State, string Country, (string CountryCode, string Phone, string Email) Contact)> MapAddressAsync(Address address, int languageId)
    {
        if (address is null)
            return (string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, string.Empty, (string.Empty, string.Empty, string.Empty));

        // Country and state are fetched only for ids above zero. The payload gets the state's
        // abbreviation rather than its name, and the country name is localized to the export
        // language.
        var country = address.CountryId is > 0 ? await _countryService.GetCountryByIdAsync(address.CountryId.Value) : null;
        var state = address.StateProvinceId is > 0 ? await _stateProvinceService.GetStateProvinceByIdAsync(address.StateProvinceId.Value) : null;
        var countryName = country is null ? string.Empty : await _localizationService.GetLocalizedAsync(country, entity => entity.Name, languageId);

        // First and last name, and Address1 and Address2, are joined with a space and then
        // trimmed, so a missing half leaves no stray space. Null parts interpolate as empty text.
        return (
            $"{address.FirstName} {address.LastName}".Trim(),
            address.Company?.Trim() ?? string.Empty,
            $"{address.Address1} {address.Address2}".Trim(),
            address.City?.Trim() ?? string.Empty,
            address.ZipPostalCode?.Trim() ?? string.Empty,
            state?.Abbreviation ?? string.Empty,
            countryName ?? string.Empty,
            (
                country?.TwoLetterIsoCode ?? string.Empty,
                address.PhoneNumber?.Trim() ?? string.Empty,
                address.Email?.Trim() ?? string.Empty
            ));
    }

    /// <summary>
    /// Picks the tax number in this order: the order's own VatNumber, then the configured billing
    /// address attribute, then the customer's VatNumber. The first non-blank value wins and is
    /// trimmed; if none is found the result is empty.
    /// </summary>
    private async Task<string> ResolveVatNumberAsync(Order order, Address billingAddress, BaseLinkerSettings settings)
    {
        if (!string.IsNullOrWhiteSpace(order.VatNumber))
            return order.VatNumber.Trim();

        // The attribute step runs only when an attribute id above zero is configured and the
        // billing address has custom attribute data. The first non-blank parsed value is taken.
        if (settings.NipAddressAttributeId > 0 && !string.IsNullOrEmpty(billingAddress?.CustomAttributes))
        {
            var fromAddressAttribute = _addressAttributeParser
                .ParseValues(billingAddress.CustomAttributes, settings.NipAddressAttributeId)
                .FirstOrDefault(item => !string.IsNullOrWhiteSpace(item));

            if (!string.IsNullOrWhiteSpace(fromAddressAttribute))
                return fromAddressAttribute.Trim();
        }

        // A missing customer gives an empty string rather than an exception.
        var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
        return customer?.VatNumber?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Reads a generic attribute stored on the order and returns it trimmed, or empty. A blank key
    /// returns empty without a query.
    /// </summary>
    private async Task<string> GetOrderAttributeValueAsync(Order order, string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return string.Empty;

        // The first read uses the default store argument. Only when it is blank and the order has
        // a store id is the store-specific value read, so a value stored for all stores takes
        // precedence.
        var value = await _genericAttributeService.GetAttributeAsync<string>(order, key);
        if (string.IsNullOrWhiteSpace(value) && order.StoreId > 0)
            value = await _genericAttributeService.GetAttributeAsync<string>(order, key, order.StoreId);

        return value?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Finds the parcel pickup point chosen for the order from generic attributes named in
    /// settings.
    /// </summary>
    private async Task<(string PointCode, string PointName)> ResolvePickupPointAsync(Order order, BaseLinkerSettings settings)
    {
        // The setting is a list separated by ";" or ",", where each entry is "numberKey|nameKey".
        // Entries are tried in order, and the first one that yields a code or a name wins.
        var keys = (settings.PickupPointAttributeKeys ?? string.Empty).Split([';', ','], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        for (var i = 0; i < keys.Length; i++)
        {
            // An entry without "|" has no name key; ElementAtOrDefault then gives null and
            // GetOrderAttributeValueAsync returns empty. For example, "PointId" alone can still
            // return (code, "").
            var parts = keys[i].Split('|', StringSplitOptions.TrimEntries);
            var numberKey = parts.ElementAtOrDefault(0);
            var nameKey = parts.ElementAtOrDefault(1);

            var pointNumber = await GetOrderAttributeValueAsync(order, numberKey);
            var pointName = await GetOrderAttributeValueAsync(order, nameKey);

            // Either value on its own is enough to stop the search, so a code without a name is
            // returned as-is.
            if (!string.IsNullOrEmpty(pointNumber) || !string.IsNullOrEmpty(pointName))
                return (pointNumber, pointName);
        }

        // No entry produced anything, so the pickup point fields end up empty.
        return (string.Empty, string.Empty);
    }

    /// <summary>
    /// Derives a line's tax percentage from its gross and net prices and snaps it to one of the
    /// order's known rates when close.
    /// </summary>
    private static decimal ResolveTaxRate(decimal priceInclTax, decimal priceExclTax, IList<decimal> taxRates)
    {
        // A zero net price would divide by zero, and equal prices mean the line is untaxed; both
        // cases give 0.
        if (priceExclTax == decimal.Zero || priceInclTax == priceExclTax)
            return decimal.Zero;

        // For example, incl 123 and excl 100 give (1.23 − 1) × 100 = 23.
        var calculatedRate = (priceInclTax / priceExclTax - decimal.One) * 100;
        // Cast to decimal? makes an empty rate list give null instead of 0, so a line with no
        // known rates falls through to the rounded calculated value.
        var closestKnownRate = taxRates
            .OrderBy(item => Math.Abs(item - calculatedRate))
            .Cast<decimal?>()
            .FirstOrDefault();

        // The snap applies only within 0.5 points. With known rates {8, 23}, a price pair of
        // 122.99 and 100 gives 22.99, which becomes 23. A pair of 110 and 100 gives 10, which is 2
        // away from 8, so 10.00 is returned.
        return closestKnownRate.HasValue && Math.Abs(closestKnownRate.Value - calculatedRate) <= 0.5m
            ? closestKnownRate.Value
            : Math.Round(calculatedRate, 2);
    }

    /// <summary>
    /// Returns a weight in kilograms, rounded to 3 decimals. The "kg" measure is looked up once per
    /// instance, on first use.
    /// </summary>
    private async Task<decimal> GetWeightInKilogramsAsync(decimal weight)
    {
        if (!_primaryWeightMeasureResolved)
        {
            _primaryWeightMeasure = await _measureService.GetMeasureWeightBySystemKeywordAsync("kg");
            _primaryWeightMeasureResolved = true;
        }

        // When no "kg" measure exists, or the weight is zero, the value is only rounded, without
        // conversion. Otherwise it is converted from the primary weight measure into kilograms.
        return _primaryWeightMeasure is null || weight == decimal.Zero
            ? Math.Round(weight, 3)
            : Math.Round(await _measureService.ConvertFromPrimaryMeasureWeightAsync(weight, _primaryWeightMeasure), 3);
    }

    /// <summary>
    /// Lists the product attributes chosen on an order line, with each value's name localized and
    /// its price adjustment scaled by the export currency rate. Empty attribute data gives an empty
    /// list.
    /// </summary>
    private async Task<List<ConnectorAttribute>> GetAttributesAsync(string attributesXml, decimal rate, int languageId)
    {
        var result = new List<ConnectorAttribute>();

        if (string.IsNullOrEmpty(attributesXml))
            return result;

        foreach (var mapping in await _productAttributeParser.ParseProductAttributeMappingsAsync(attributesXml))
        {
            var attribute = await _productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId);
            // Mappings whose attribute no longer exists are skipped rather than exported without a
            // name.
            if (attribute == null)
                continue;

            var attributeName = await _localizationService.GetLocalizedAsync(attribute, entity => entity.Name, languageId);

            // Attributes with predefined values produce one entry for each selected value.
            if (mapping.ShouldHaveValues())
            {
                foreach (var value in await _productAttributeParser.ParseProductAttributeValuesAsync(attributesXml, mapping.Id))
                {
                    var mappedValue = await _localizationService.GetLocalizedAsync(value, entity => entity.Name, languageId);

                    // Fixed price adjustments are multiplied by the rate, so 5 at rate 4.3 becomes
                    // 21.50. Percentage adjustments are sent as 0, because a percentage is not an
                    // amount.
                    result.Add(new ConnectorAttribute
                    {
                        Name = attributeName,
                        Value = mappedValue,
                        Price = value.PriceAdjustmentUsePercentage
                            ? decimal.Zero
                            : Math.Round(value.PriceAdjustment * rate, 2)
                    });
                }
            }
            else
            {
                // Free-text attributes produce one entry for each non-blank entered text, trimmed,
                // with a zero price.
                foreach (var text in _productAttributeParser.ParseValues(attributesXml, mapping.Id).Where(text => !string.IsNullOrWhiteSpace(text)))
                {
                    result.Add(new ConnectorAttribute
                    {
                        Name = attributeName,
                        Value = text.Trim(),
                        Price = decimal.Zero
                    });
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Builds the payload's line items. Each item gets a unit price in the export currency. A
    /// payment-fee line is added when there is a fee. A correction is then applied so that the sum
    /// of price × quantity over all lines plus shipping equals the order total in that currency.
    /// </summary>
    private async Task<List<ConnectorOrderProduct>> BuildOrderProductsAsync(Order order, Store store, BaseLinkerSettings settings, decimal rate, int languageId)
    {
        // Each item is paired with its full rounded line total. Reconciliation works from these
        // totals and not from the rounded unit prices.
        var lines = new List<(ConnectorOrderProduct Item, decimal LinePrice)>();
        // The keys are the rates found in the order's tax summary. The highest one becomes the tax
        // rate of the payment fee line.
        var taxRates = _orderService.ParseTaxRates(order, order.TaxRates).Keys.ToList();
        var orderTax = taxRates.Any() ? taxRates.Max() : decimal.Zero;
        // The attribute formatter needs a customer argument; the background task customer is
        // passed rather than the order's customer.
        var counterpartyCustomer = await _customerService.GetOrCreateBackgroundTaskUserAsync();

        foreach (var orderItem in await _orderService.GetOrderItemsAsync(order.Id))
        {
            var product = await _productService.GetProductByIdAsync(orderItem.ProductId);
            // Without a product, the item's stored attribute description serves as its name.
            var itemName = product is null
                ? orderItem.AttributeDescription
                : await _localizationService.GetLocalizedAsync(product, entity => entity.Name, languageId);

            // The matching attribute combination is looked up only when there is a product and
            // attribute data. Its id becomes VariantId, or "0" when there is none.
            var combination = product is not null && !string.IsNullOrEmpty(orderItem.AttributesXml)
                ? await _productAttributeParser.FindProductAttributeCombinationAsync(product, orderItem.AttributesXml)
                : null;

            // When enabled, the formatted attributes are added in brackets as plain text without
            // prices, giving for example "Shirt [Color: Red]".
            if (settings.AppendAttributesToItemName && product is not null && !string.IsNullOrEmpty(orderItem.AttributesXml))
            {
                var attributeSuffix = await _productAttributeFormatter.FormatAttributesAsync(product, orderItem.AttributesXml, counterpartyCustomer, store, htmlEncode: false, renderPrices: false, renderProductAttributes: true, renderGiftCardAttributes: true, allowHyperlinks: false);
                if (!string.IsNullOrWhiteSpace(attributeSuffix))
                    itemName = $"{itemName} [{attributeSuffix.Trim()}]";
            }

            // Quantity is raised to at least 1 only for the division, so a zero quantity cannot
            // divide by zero. The exported Quantity keeps the stored value.
            var quantity = Math.Max(orderItem.Quantity, 1);

            // The unit price is the line's gross total × rate / quantity, rounded. For example,
            // 100.00 over 3 units gives 33.33, so the units sum to 99.99, and the reconciliation
            // below absorbs the 0.01.
            var lineProduct = new ConnectorOrderProduct
            {
                Id = orderItem.ProductId.ToString(CultureInfo.InvariantCulture),
                VariantId = (combination?.Id ?? 0).ToString(CultureInfo.InvariantCulture),
                Name = itemName ?? string.Empty,
                Quantity = orderItem.Quantity,
                Price = Math.Round(orderItem.PriceInclTax * rate / quantity, 2)
            };

            // A missing item weight counts as zero.
            lineProduct.Weight = await GetWeightInKilogramsAsync(orderItem.ItemWeight ?? decimal.Zero);
            lineProduct.Tax = ResolveTaxRate(orderItem.PriceInclTax, orderItem.PriceExclTax, taxRates);
            // GTIN and SKU come from the product service with the line's attribute data, so they
            // can reflect the combination. Without a product both are empty.
            lineProduct.Ean = product is null ? string.Empty : await _productService.FormatGtinAsync(product, orderItem.AttributesXml) ?? string.Empty;
            lineProduct.Sku = product is null ? string.Empty : await _productService.FormatSkuAsync(product, orderItem.AttributesXml) ?? string.Empty;
            lineProduct.Location = string.Empty;
            lineProduct.Attributes = await GetAttributesAsync(orderItem.AttributesXml, rate, languageId);

            // Each line total is rounded on its own, so productsTotal is the sum of rounded line
            // totals.
            lines.Add((lineProduct, Math.Round(orderItem.PriceInclTax * rate, 2)));
        }

        // Shipping, fee and total are converted with the same rate and rounding as DeliveryPrice
        // in PrepareOrderAsync, so the payload's parts agree.
        var productsTotal = lines.Sum(line => line.LinePrice);
        var shippingTotal = Math.Round(order.OrderShippingInclTax * rate, 2);
        var paymentTotal = Math.Round(order.PaymentMethodAdditionalFeeInclTax * rate, 2);
        var targetTotal = Math.Round(order.OrderTotal * rate, 2);
        // This is whatever the order total includes beyond the lines, shipping and fee. For
        // example, products 100, shipping 10, fee 0 and total 95 give −15.
        var primaryAdjustment = targetTotal - (productsTotal + shippingTotal + paymentTotal);
        var result = lines.Select(line => line.Item).ToList();

        // A non-zero payment fee becomes its own line taxed at the highest order rate. It goes
        // into result but not into lines, so the redistribution below leaves it unchanged.
        if (paymentTotal != decimal.Zero)
        {
            result.Add(new ConnectorOrderProduct
            {
                Id = string.Empty,
                VariantId = string.Empty,
                Name = await _localizationService.GetResourceAsync("Order.PaymentMethodAdditionalFee", languageId),
                Quantity = 1,
                Price = paymentTotal,
                Tax = orderTax,
                Sku = string.Empty,
                Ean = string.Empty,
                Location = string.Empty
            });
        }

        var adjustmentApplied = false;

        // Redistribution runs only in that mode, with a positive products total, and only when the
        // adjusted products total is not negative.
        if (settings.AdjustmentMode == OrderAdjustmentMode.DistributeOverItems && productsTotal > decimal.Zero && productsTotal + primaryAdjustment >= decimal.Zero)
        {
            // With products 100 and an adjustment of −15, the ratio is 0.85.
            var ratio = (productsTotal + primaryAdjustment) / productsTotal;

            foreach (var (item, linePrice) in lines)
            {
                // Each unit price is recomputed from the line total, not from the rounded unit
                // price. For example, 100 / 3 × 0.85 = 28.333… becomes 28.33.
                item.Price = Math.Round(linePrice / Math.Max(item.Quantity, 1) * ratio, 2);
            }

            // The difference is measured over every line, the fee included, plus shipping. In the
            // example, 3 × 28.33 + 10 = 94.99 against 95 leaves 0.01, which becomes a zero-tax
            // correction line. Gaps under 0.01 add no line.
            var difference = targetTotal - (result.Sum(item => item.Price * item.Quantity) + shippingTotal);
            if (Math.Abs(difference) >= 0.01m)
            {
                result.Add(new ConnectorOrderProduct
                {
                    Id = string.Empty,
                    VariantId = "manual_correction",
                    Name = await _localizationService.GetResourceAsync("BaseLinker.OrderExport.ManualCorrection", languageId),
                    Quantity = 1,
                    Price = difference,
                    Tax = decimal.Zero,
                    Sku = string.Empty,
                    Ean = string.Empty,
                    Location = string.Empty
                });
            }

            adjustmentApplied = true;
        }

        // This runs when the mode is different or a guard above failed. Any non-zero gap becomes
        // one correction line.
        if (!adjustmentApplied)
        {
            // With the undistributed example, 3 × 33.33 + 10 = 109.99 against 95 gives −14.99.
            var difference = targetTotal - (result.Sum(item => item.Price * item.Quantity) + shippingTotal);

            if (difference != decimal.Zero)
            {
                // A negative gap is labelled as a discount with SKU TOTAL_DISCOUNT. A positive gap
                // is labelled as an adjustment with SKU TOTAL_CORRECTION.
                var isDiscount = difference < decimal.Zero;

                result.Add(new ConnectorOrderProduct
                {
                    Id = string.Empty,
                    VariantId = "manual_correction",
                    Name = await _localizationService.GetResourceAsync(isDiscount ? "Order.TotalDiscount" : "Order.TotalAdjustment", languageId),
                    Quantity = 1,
                    Price = difference,
                    Tax = decimal.Zero,
                    Sku = isDiscount ? "TOTAL_DISCOUNT" : "TOTAL_CORRECTION",
                    Ean = string.Empty,
                    Location = string.Empty
                });
            }
        }

        // Final check: a remaining mismatch is only logged with the order id, and the lines are
        // still returned.
        var finalTotal = result.Sum(item => item.Price * item.Quantity) + shippingTotal;
        if (finalTotal != targetTotal)
        {
            await _logService.LogAsync(settings, order.StoreId, BaseLinkerLogType.OrderExport, BaseLinkerLogLevel.Success, "CalculationMismatch", $"Order '{order.Id}' line total mismatch. Items: {finalTotal.ToString(CultureInfo.InvariantCulture)}, target: {targetTotal.ToString(CultureInfo.InvariantCulture)}.", orderId: order.Id);
        }

        return result;
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the effective catalog language identifier for export.
    /// </summary>
    /// <param name="store">Current store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Language identifier.</returns>
    public virtual async Task<int> GetCatalogLanguageIdAsync(Store store, BaseLinkerSettings settings)
    {
        // Chooses the language in this order: the configured catalog language, the store's default
        // language, the first language available for the store (store id 0 when store is null),
        // and finally 0.
        if (settings.CatalogLanguageId > 0)
            return settings.CatalogLanguageId;

        if (store?.DefaultLanguageId > 0)
            return store.DefaultLanguageId;

        return (await _languageService.GetAllLanguagesAsync(storeId: store?.Id ?? 0)).FirstOrDefault()?.Id ?? 0;
    }

    /// <summary>
    /// Gets the order currency code and exchange rate.
    /// </summary>
    /// <param name="order">Nop commerce order.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>The exchange rate and currency code.</returns>
    public virtual async Task<(decimal Rate, string Code)> GetExportCurrencyAsync(Order order, BaseLinkerSettings settings)
    {
        // The order's customer currency and rate are used only when the setting is on, the code is
        // non-blank and the rate is positive. Callers multiply primary amounts by the rate, so 100
        // at rate 4.3 is exported as 430.00.
        if (settings.ExportAmountsInOrderCurrency &&
            !string.IsNullOrWhiteSpace(order.CustomerCurrencyCode) &&
            order.CurrencyRate > decimal.Zero)
            return (order.CurrencyRate, order.CustomerCurrencyCode.Trim());

        // Otherwise the rate is 1 and the code is the primary store currency's. If that currency
        // is missing, the order's code is used, and failing that an empty string.
        var sourceCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        return (
            decimal.One,
            sourceCurrency?.CurrencyCode ?? order.CustomerCurrencyCode ?? string.Empty);
    }

    /// <summary>
    /// Gets the friendly name of a payment method.
    /// </summary>
    /// <param name="systemName">Payment method system name.</param>
    /// <param name="languageId">Language identifier.</param>
    /// <returns>Friendly name.</returns>
    public virtual async Task<string> GetPaymentMethodNameAsync(string systemName, int languageId)
    {
        // A blank name returns empty and is not cached.
        if (string.IsNullOrWhiteSpace(systemName))
            return string.Empty;

        if (_paymentMethodNameCache.TryGetValue(systemName, out var cached))
            return cached;

        // An unknown plugin falls back to the system name itself. For a known plugin, the
        // localized friendly name is tried first, then the descriptor's friendly name, then the
        // system name if the result is still blank.
        var plugin = await _paymentPluginManager.LoadPluginBySystemNameAsync(systemName);
        var result = plugin is null
            ? systemName
            : await _localizationService.GetLocalizedFriendlyNameAsync(plugin, languageId)
              ?? plugin.PluginDescriptor.FriendlyName;

        if (string.IsNullOrWhiteSpace(result))
            result = systemName;

        // The result is cached even when the plugin was not found, so the fallback name stays for
        // the rest of this instance's life.
        _paymentMethodNameCache[systemName] = result;
        return result;
    }

    /// <summary>
    /// Gets the BaseLinker order status identifier equivalent to a Nop order status.
    /// </summary>
    /// <param name="order">Nop commerce order.</param>
    /// <returns>BaseLinker status identifier.</returns>
    public virtual int GetConnectorStatusId(Order order)
    {
        // Cancelled and Complete pass through unchanged. Processing is split by shipping status,
        // with Delivered checked before Shipped, into the plugin's own status ids. Every other
        // case returns the raw OrderStatusId. These ids must match the keys that StatusesListAsync
        // advertises.
        if (order.OrderStatus == OrderStatus.Cancelled)
            return (int)OrderStatus.Cancelled;

        if (order.OrderStatus == OrderStatus.Complete)
            return (int)OrderStatus.Complete;

        if (order.OrderStatus == OrderStatus.Processing && order.ShippingStatus == ShippingStatus.Delivered)
            return BaseLinkerDefaults.StatusDelivered;

        if (order.OrderStatus == OrderStatus.Processing && order.ShippingStatus == ShippingStatus.Shipped)
            return BaseLinkerDefaults.StatusShipped;

        return order.OrderStatusId;
    }

    /// <summary>
    /// Prepares a BaseLinker order payload from a Nop commerce order.
    /// </summary>
    /// <param name="order">Nop commerce order.</param>
    /// <param name="store">Current store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>BaseLinker order payload.</returns>
    public virtual async Task<ConnectorOrder> PrepareOrderAsync(Order order, Store store, BaseLinkerSettings settings)
    {
        // Language and currency are resolved first, because all later names and amounts depend on
        // them.
        ArgumentNullException.ThrowIfNull(order);

        var languageId = await GetCatalogLanguageIdAsync(store, settings);
        var (rate, currencyCode) = await GetExportCurrencyAsync(order, settings);

        var billingAddress = await _addressService.GetAddressByIdAsync(order.BillingAddressId);
        // A pickup address is loaded only when the order is for in-store pickup and has a pickup
        // address id.
        var shippingAddress = order.ShippingAddressId.HasValue
            ? await _addressService.GetAddressByIdAsync(order.ShippingAddressId.Value)
            : null;
        var pickupAddress = order.PickupInStore && order.PickupAddressId.HasValue
            ? await _addressService.GetAddressByIdAsync(order.PickupAddressId.Value)
            : null;

        var billing = await MapAddressAsync(billingAddress, languageId);
        // The delivery block prefers the pickup address, then the shipping address, then the
        // billing address. The pickup tuple is all empty when there is none.
        var delivery = await MapAddressAsync(pickupAddress ?? shippingAddress ?? billingAddress, languageId);
        var pickup = await MapAddressAsync(pickupAddress, languageId);

        var shippingPhone = shippingAddress?.PhoneNumber?.Trim();
        // Takes the first non-empty name among the delivery address, the shipping address and the
        // billing address, since a pickup address may carry no person's name.
        var deliveryFullName = (new[] { delivery.FullName, $"{shippingAddress?.FirstName} {shippingAddress?.LastName}".Trim(), billing.FullName })
            .FirstOrDefault(name => !string.IsNullOrEmpty(name)) ?? string.Empty;

        var taxNumber = await ResolveVatNumberAsync(order, billingAddress, settings);
        var (pointCode, pointName) = await ResolvePickupPointAsync(order, settings);

        // The billing email is used first, then the customer account's email, otherwise empty.
        var email = billing.Contact.Email;
        if (string.IsNullOrEmpty(email))
        {
            var customer = await _customerService.GetCustomerByIdAsync(order.CustomerId);
            email = customer?.Email ?? string.Empty;
        }

        var paymentName = await GetPaymentMethodNameAsync(order.PaymentMethodSystemName, languageId);
        // Payment ids are keyed by the system name, so they line up with the records that
        // PaymentMethodsListAsync registers.
        var paymentMethodId = await _recordService.GetOrCreateMethodIdAsync(MethodKind.Payment, order.PaymentMethodSystemName, paymentName);

        var shippingMethod = order.ShippingMethod?.Trim() ?? string.Empty;
        // Delivery ids are keyed by the trimmed shipping method text stored on the order, the same
        // key DeliveryMethodsListAsync registers from past orders. An empty name is passed through
        // as well.
        var deliveryMethodId = await _recordService.GetOrCreateMethodIdAsync(MethodKind.Delivery, shippingMethod, shippingMethod);

        var checkoutAttributes = string.Empty;
        // Checkout attributes go into the comments only when enabled. They are joined with "<br
        // />" and not HTML-encoded.
        if (settings.IncludeCheckoutAttributesInComments && !string.IsNullOrEmpty(order.CheckoutAttributesXml))
        {
            checkoutAttributes = (await _checkoutAttributeFormatter.FormatAttributesAsync(order.CheckoutAttributesXml, "<br />", htmlEncode: false))?.Trim() ?? string.Empty;
        }

        // Partially refunded orders still count as paid.
        var isPaid = order.PaymentStatus is PaymentStatus.Paid or PaymentStatus.PartiallyRefunded;
        // CompanyOrVatNumber asks for an invoice when the billing company or the resolved tax
        // number is non-empty. Always always asks. Any other mode gives no invoice.
        var wantInvoice = settings.WantInvoiceMode switch
        {
            WantInvoiceMode.CompanyOrVatNumber => !string.IsNullOrEmpty(billing.Company) || !string.IsNullOrEmpty(taxNumber),
            WantInvoiceMode.Always => true,
            _ => false
        };

        // The capture transaction id is preferred over the authorization id, and a blank result is
        // sent as null.
        var paymentExternalId = !string.IsNullOrWhiteSpace(order.CaptureTransactionId)
            ? order.CaptureTransactionId
            : order.AuthorizationTransactionId;

        return new ConnectorOrder
        {
            DeliveryFullName = deliveryFullName,
            DeliveryCompany = delivery.Company,
            DeliveryAddress = delivery.Address,
            DeliveryCity = delivery.City,
            DeliveryPostcode = delivery.PostCode,
            DeliveryStateCode = delivery.State,
            DeliveryCountry = delivery.Country,
            DeliveryCountryCode = delivery.Contact.CountryCode,
            InvoiceFullName = billing.FullName,
            InvoiceCompany = billing.Company,
            InvoiceAddress = billing.Address,
            InvoiceCity = billing.City,
            InvoiceStateCode = billing.State,
            InvoicePostcode = billing.PostCode,
            InvoiceCountry = billing.Country,
            InvoiceCountryCode = billing.Contact.CountryCode,
            InvoiceNip = taxNumber,
            DeliveryPointId = pointCode,
            DeliveryPointName = pointName,
            DeliveryPointAddress = pickupAddress is null ? null : pickup.Address,
            DeliveryPointPostcode = pickupAddress is null ? null : pickup.PostCode,
            DeliveryPointCity = pickupAddress is null ? null : pickup.City,
            Phone = !string.IsNullOrEmpty(shippingPhone) ? shippingPhone : billing.Contact.Phone,
            Email = email,
            DateAdd = ToUnixTime(order.CreatedOnUtc),
            PaymentMethodId = paymentMethodId.ToString(CultureInfo.InvariantCulture),
            PaymentMethod = paymentName,
            PaymentMethodCod = MatchesCodPaymentMethod(settings, order.PaymentMethodSystemName) ? 1 : 0,
            PaymentExternalId = string.IsNullOrWhiteSpace(paymentExternalId) ? null : paymentExternalId.Trim(),
            Currency = currencyCode,
            UserComments = CommonHelper.EnsureMaximumLength(checkoutAttributes, BaseLinkerDefaults.MaxUserCommentsLength),
            UserCommentsLong = checkoutAttributes,
            AdminComments = string.Empty,
            StatusId = GetConnectorStatusId(order).ToString(CultureInfo.InvariantCulture),
            DeliveryMethodId = deliveryMethodId.ToString(CultureInfo.InvariantCulture),
            DeliveryMethod = shippingMethod,
            DeliveryPrice = Math.Round(order.OrderShippingInclTax * rate, 2),
            Paid = isPaid ? 1 : 0,
            PaidTime = ToUnixTime(order.PaidDateUtc),
            WantInvoice = wantInvoice ? 1 : 0,
            ExtraField1 = order.CustomOrderNumber ?? string.Empty,
            ExtraField2 = string.Empty,
            Products = await BuildOrderProductsAsync(order, store, settings, rate, languageId)
        };
    }

    /// <summary>
    /// Handles the order status list endpoint.
    /// </summary>
    /// <param name="store">Current store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Connector response.</returns>
    public virtual async Task<ConnectorResult> StatusesListAsync(Store store, BaseLinkerSettings settings)
    {
        // Returns a fixed map of six status ids to localized names, keyed by invariant digit
        // strings. The keys are the values GetConnectorStatusId can produce for Cancelled,
        // Complete and processing orders that are shipped or delivered. Shipped and Delivered use
        // resource strings because they are not order status enum values.
        var languageId = await GetCatalogLanguageIdAsync(store, settings);

        var response = new JObject
        {
            [((int)OrderStatus.Pending).ToString(CultureInfo.InvariantCulture)] = await _localizationService.GetLocalizedEnumAsync(OrderStatus.Pending, languageId),
            [((int)OrderStatus.Processing).ToString(CultureInfo.InvariantCulture)] = await _localizationService.GetLocalizedEnumAsync(OrderStatus.Processing, languageId),
            [BaseLinkerDefaults.StatusShipped.ToString(CultureInfo.InvariantCulture)] = await _localizationService.GetResourceAsync("BaseLinker.OrderExport.Shipped", languageId),
            [BaseLinkerDefaults.StatusDelivered.ToString(CultureInfo.InvariantCulture)] = await _localizationService.GetResourceAsync("BaseLinker.OrderExport.Delivered", languageId),
            [((int)OrderStatus.Complete).ToString(CultureInfo.InvariantCulture)] = await _localizationService.GetLocalizedEnumAsync(OrderStatus.Complete, languageId),
            [((int)OrderStatus.Cancelled).ToString(CultureInfo.InvariantCulture)] = await _localizationService.GetLocalizedEnumAsync(OrderStatus.Cancelled, languageId)
        };

        return new ConnectorResult
        {
            Response = response,
            Count = response.Count,
            Summary = $"Loaded {response.Count} order statuses."
        };
    }

    /// <summary>
    /// Handles the delivery methods endpoint.
    /// </summary>
    /// <param name="store">Current store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Connector response.</returns>
    public virtual async Task<ConnectorResult> DeliveryMethodsListAsync(Store store, BaseLinkerSettings settings)
    {
        // Registers every configured shipping method by name before the records are read.
        foreach (var method in await _shippingMethodsService.GetAllShippingMethodsAsync())
        {
            await _recordService.GetOrCreateMethodIdAsync(MethodKind.Delivery, method.Name, method.Name);
        }

        // Also collects the distinct non-empty shipping method names from non-deleted orders in
        // the look-back window, so names seen only on past orders also get an id. They are limited
        // to the given store unless orders of all stores are exported.
        var since = DateTime.UtcNow.AddDays(-BaseLinkerDefaults.DeliveryMethodsLookbackDays);
        var query = _orderRepository.Table
            .Where(order => !order.Deleted)
            .Where(order => order.CreatedOnUtc >= since)
            .Where(order => order.ShippingMethod != null)
            .Where(order => order.ShippingMethod != "");

        if (!settings.ExportOrdersOfAllStores)
            query = query.Where(order => order.StoreId == store.Id);

        var deliveryMethods = await query
            .Select(order => order.ShippingMethod)
            .Distinct()
            .ToListAsync();

        foreach (var methodName in deliveryMethods)
        {
            await _recordService.GetOrCreateMethodIdAsync(MethodKind.Delivery, methodName, methodName);
        }

        // The response lists every stored delivery record by id, showing its name or, if that is
        // null, its key. With no records an empty JSON array is sent instead of an empty object.
        var deliveryMethodRecords = await _recordService.GetMethodsAsync(MethodKind.Delivery);
        JToken response = deliveryMethodRecords.Any()
            ? new JObject(deliveryMethodRecords.Select(method => new JProperty(method.Id.ToString(CultureInfo.InvariantCulture), method.Name ?? method.MethodKey)))
            : new JArray();

        return new ConnectorResult
        {
            Response = response,
            Count = deliveryMethodRecords.Count,
            Summary = $"Loaded {deliveryMethodRecords.Count} delivery methods."
        };
    }

    /// <summary>
    /// Handles the payment methods endpoint.
    /// </summary>
    /// <param name="store">Current store.</param>
    /// <param name="settings">Plugin settings.</param>
    /// <returns>Connector response.</returns>
    public virtual async Task<ConnectorResult> PaymentMethodsListAsync(Store store, BaseLinkerSettings settings)
    {
        // Each loaded payment plugin is registered by system name with its descriptor's friendly
        // name, not the localized name that GetPaymentMethodNameAsync would return.
        foreach (var plugin in await _paymentPluginManager.LoadAllPluginsAsync())
        {
            await _recordService.GetOrCreateMethodIdAsync(MethodKind.Payment, plugin.PluginDescriptor.SystemName, plugin.PluginDescriptor.FriendlyName);
        }

        // The response uses the same shape as the delivery list: record id to name or key, or an
        // empty array when there are no records.
        var records = await _recordService.GetMethodsAsync(MethodKind.Payment);
        JToken response = records.Any()
            ? new JObject(records.Select(method => new JProperty(method.Id.ToString(CultureInfo.InvariantCulture), method.Name ?? method.MethodKey)))
            : new JArray();

        return new ConnectorResult
        {
            Response = response,
            Count = records.Count,
            Summary = $"Loaded {records.Count} payment methods."
        };
    }
    #endregion
}
