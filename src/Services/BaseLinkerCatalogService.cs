/*
 * Serves BaseLinker connector catalog requests for one nopCommerce store: it lists categories as
 * breadcrumb paths, pages through exportable simple products to report gross prices or available
 * stock per product and per attribute combination, and applies incoming stock and price updates.
 * Each public entry point that needs pricing or localisation first builds a CatalogContext holding
 * the language, currency, store URL, background-task customer and a per-call tax-rate cache. The
 * read paths also load combination and warehouse lookups for the current page before building the
 * response. The write paths cap and validate the "products" array and resolve each product through
 * the store-mapping check. In test mode they count items without saving. They collect per-item
 * notes that raise the log level to Warning and are appended to the summary.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Services.Catalog;
using Nop.Services.Customers;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Media;
using Nop.Services.Seo;
using Nop.Services.Stores;
using Nop.Services.Tax;
using Nop.Core.Domain.Localization;
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Domain;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

public partial class BaseLinkerCatalogService : IBaseLinkerCatalogService
{
    /// <summary>
    /// Number of products returned per page by the price and quantity listings; also the divisor
    /// for the reported page count.
    /// </summary>
    private const int PageSize = BaseLinkerDefaults.ProductsPageSize;
    /// <summary>
    /// Upper bound on the number of elements in one update request, enforced by ValidateItemsLimit
    /// before any item is processed.
    /// </summary>
    private const int MaxItemsPerRequest = BaseLinkerDefaults.MaxUpdateElements;

    private readonly CurrencySettings _currencySettings;
    private readonly ICategoryService _categoryService;
    private readonly ICurrencyService _currencyService;
    private readonly ICustomerService _customerService;
    private readonly ILanguageService _languageService;
    private readonly ILocalizationService _localizationService;
    private readonly IManufacturerService _manufacturerService;
    private readonly IMeasureService _measureService;
    private readonly IPictureService _pictureService;
    private readonly IPriceCalculationService _priceCalculationService;
    private readonly IProductAttributeFormatter _productAttributeFormatter;
    private readonly IProductAttributeParser _productAttributeParser;
    private readonly IProductAttributeService _productAttributeService;
    private readonly IProductService _productService;
    private readonly IRepository<Product> _productRepository;
    private readonly IRepository<ProductAttributeCombination> _combinationRepository;
    private readonly IRepository<ProductCategory> _productCategoryRepository;
    private readonly IRepository<ProductWarehouseInventory> _inventoryRepository;
    private readonly ISpecificationAttributeService _specificationAttributeService;
    private readonly IStoreMappingService _storeMappingService;
    private readonly ITaxService _taxService;
    private readonly IUrlRecordService _urlRecordService;
    private readonly TaxSettings _taxSettings;
    /// <summary>
    /// Target units for exported weights and dimensions, loaded lazily by EnsureMeasuresAsync and
    /// kept for the lifetime of this service instance.
    /// </summary>
    private MeasureWeight _weightMeasure;
    private MeasureDimension _dimensionMeasure;
    /// <summary>
    /// Set once the measure lookups have run, even if they returned null, so the lookups are not
    /// repeated.
    /// </summary>
    private bool _measuresLoaded;

    public BaseLinkerCatalogService(
        CurrencySettings currencySettings,
        ICategoryService categoryService,
        ICurrencyService currencyService,
        ICustomerService customerService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        IManufacturerService manufacturerService,
        IMeasureService measureService,
        IPictureService pictureService,
        IPriceCalculationService priceCalculationService,
        IProductAttributeFormatter productAttributeFormatter,
        IProductAttributeParser productAttributeParser,
        IProductAttributeService productAttributeService,
        IProductService productService,
        IRepository<Product> productRepository,
        IRepository<ProductAttributeCombination> combinationRepository,
        IRepository<ProductCategory> productCategoryRepository,
        IRepository<ProductWarehouseInventory> inventoryRepository,
        ISpecificationAttributeService specificationAttributeService,
        IStoreMappingService storeMappingService,
        ITaxService taxService,
        IUrlRecordService urlRecordService,
        TaxSettings taxSettings)
    {
        _currencySettings = currencySettings;
        _categoryService = categoryService;
        _currencyService = currencyService;
        _customerService = customerService;
        _languageService = languageService;
        _localizationService = localizationService;
        _manufacturerService = manufacturerService;
        _measureService = measureService;
        _pictureService = pictureService;
        _priceCalculationService = priceCalculationService;
        _productAttributeFormatter = productAttributeFormatter;
        _productAttributeParser = productAttributeParser;
        _productAttributeService = productAttributeService;
        _productService = productService;
        _productRepository = productRepository;
        _combinationRepository = combinationRepository;
        _productCategoryRepository = productCategoryRepository;
        _inventoryRepository = inventoryRepository;
        _specificationAttributeService = specificationAttributeService;
        _storeMappingService = storeMappingService;
        _taxService = taxService;
        _urlRecordService = urlRecordService;
        _taxSettings = taxSettings;
    }

    /// <summary>
    /// Returns a JSON object mapping each category id of the store to its localized breadcrumb, for
    /// example "Clothing&gt;Shirts". The full category list is passed to the breadcrumb builder so
    /// parents can be resolved from it. If the store has no categories, the response is an empty
    /// JSON array rather than an empty object.
    /// </summary>
    public virtual async Task<ConnectorResult> ProductsCategoriesAsync(Store store, BaseLinkerSettings settings)
    {
        var context = await BuildContextAsync(store, settings);
        var categories = await _categoryService.GetAllCategoriesAsync(store.Id);
        var response = new JObject();
        foreach (var category in categories)
        {
            response[category.Id.ToString(CultureInfo.InvariantCulture)] =
                await _categoryService.GetFormattedBreadCrumbAsync(category, categories, separator: ">", languageId: context.LanguageId);
        }

        return new ConnectorResult
        {
            Response = EmptyJsonAsArray(response),
            Count = categories.Count,
            LogType = BaseLinkerLogType.Catalog,
            Summary = $"Queried {categories.Count} product categories."
        };
    }

    /// <summary>
    /// Thin entry point: the shared paging routine with prices switched on returns gross prices per
    /// product and combination.
    /// </summary>
    public virtual async Task<ConnectorResult> ProductsPricesAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request)
    {
        return await ProductsPricingAsync(store, settings, request, prices: true);
    }

    /// <summary>
    /// Thin entry point: the shared paging routine with prices switched off returns available
    /// quantities per product and combination.
    /// </summary>
    public virtual async Task<ConnectorResult> ProductsQuantityAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request)
    {
        return await ProductsPricingAsync(store, settings, request, prices: false);
    }

    /// <summary>
    /// Applies stock changes for each element of the "products" array and returns how many were
    /// applied. Elements that fail are noted and skipped, so one bad element never stops the rest.
    /// </summary>
    public virtual async Task<ConnectorResult> ProductsQuantityUpdateAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request)
    {
        var elements = ValidateItemsLimit(request);
        var result = new ConnectorResult { LogType = BaseLinkerLogType.StockUpdate, IsWrite = true };
        var counter = 0;

        foreach (var element in elements)
        {
            // Missing or unparsable ids fall back to 0. A product id of 0 makes
            // GetProductInStoreAsync return null, and a variant id of 0 means no variant.
            var productId = ConnectorRequest.ParseInt(ConnectorRequest.GetString(element, "product_id")) ?? 0;
            var variantId = ConnectorRequest.ParseInt(ConnectorRequest.GetString(element, "variant_id")) ?? 0;
            // Only the exact value "change" (after trimming and lower-casing) is treated as a
            // relative change, and a missing operation defaults to it. Any other value makes the
            // quantity an absolute target.
            var operation = ConnectorRequest.GetString(element, "operation")?.Trim().ToLowerInvariant() ?? "change";
            var quantityValue = ConnectorRequest.ParseDecimal(ConnectorRequest.GetString(element, "quantity"));
            var isSet = operation != "change";
            var product = await GetProductInStoreAsync(productId, store);
            if (product == null || !quantityValue.HasValue)
            {
                result.Notes.Add($"product_id={productId}, variant_id={variantId}: {(product == null ? "product was not found" : "invalid quantity value")}.");
                result.LogLevel = BaseLinkerLogLevel.Warning;
                continue;
            }

            // The decimal quantity is rounded away from zero, so 2.5 becomes 3 and -2.5 becomes
            // -3.
            var quantity = (int)Math.Round(quantityValue.Value, MidpointRounding.AwayFromZero);
            // In test mode the item is counted and noted but no stock is touched.
            if (settings.TestMode)
            {
                result.Notes.Add($"product_id={productId}, variant_id={variantId}: test mode, operation={operation}, quantity={quantity}.");
                counter++;
                continue;
            }

            switch ((ManageInventoryMethod)product.ManageInventoryMethodId)
            {
                // Single stock figure: a set operation is turned into a delta against the current
                // stock. For example, a target of 10 with stock 7 gives an adjustment of +3. A
                // delta of 0 skips the call, but the item is still counted.
                case ManageInventoryMethod.ManageStock when !product.UseMultipleWarehouses:
                    var delta = isSet ? quantity - product.StockQuantity : quantity;
                    if (delta != 0)
                        await _productService.AdjustInventoryAsync(product, delta, message: "BaseLinker API");
                    counter++;
                    break;
                // Multiple warehouses: the row to change is the configured warehouse's row, or the
                // row with the lowest id when no warehouse is configured. Without a matching row
                // the item is skipped with a warning.
                case ManageInventoryMethod.ManageStock:
                    var inventory = await _productService.GetAllProductWarehouseInventoryRecordsAsync(product.Id);
                    var row = settings.StockWarehouseId > 0
                        ? inventory.FirstOrDefault(item => item.WarehouseId == settings.StockWarehouseId)
                        : inventory.OrderBy(item => item.Id).FirstOrDefault();
                    if (row == null)
                    {
                        result.Notes.Add($"product_id={productId}: no multiple warehouse row found in NopCommerce.");
                        result.LogLevel = BaseLinkerLogLevel.Warning;
                        continue;
                    }

                    // The current level used for a set operation is available stock (stock minus
                    // reserved). It is summed over the configured warehouse, or over all
                    // warehouses when none is configured. The whole difference is then applied to
                    // the single chosen row.
                    var initial = inventory
                        .Where(item => settings.StockWarehouseId <= 0 || item.WarehouseId == settings.StockWarehouseId)
                        .Sum(item => item.StockQuantity - item.ReservedQuantity);
                    // Example: a row with stock 12 and reserved 2 gives an initial level of 10. A
                    // target of 15 yields a delta of 5, so the row's stock becomes 17.
                    var rowDelta = isSet ? quantity - initial : quantity;
                    if (rowDelta != 0)
                    {
                        // The row is changed directly rather than through AdjustInventoryAsync, so
                        // a stock history entry is written explicitly afterwards with the row's
                        // new stock and its warehouse.
                        row.StockQuantity += rowDelta;
                        await _productService.UpdateProductWarehouseInventoryAsync(row);
                        await _productService.AddStockQuantityHistoryEntryAsync(product, rowDelta, row.StockQuantity, row.WarehouseId, "BaseLinker API");
                    }
                    counter++;
                    break;
                // Stock by attributes: the variant id must name a combination of this same
                // product. The delta is computed against that combination's stock and applied
                // through its AttributesXml.
                case ManageInventoryMethod.ManageStockByAttributes:
                    var combination = variantId > 0 ? await _productAttributeService.GetProductAttributeCombinationByIdAsync(variantId) : null;
                    if (combination == null || combination.ProductId != product.Id)
                    {
                        result.Notes.Add($"product_id={productId}: requested variant was not found on the product.");
                        result.LogLevel = BaseLinkerLogLevel.Warning;
                        continue;
                    }

                    var stockDelta = isSet ? quantity - combination.StockQuantity : quantity;
                    if (stockDelta != 0)
                        await _productService.AdjustInventoryAsync(product, stockDelta, combination.AttributesXml, "BaseLinker API");
                    counter++;
                    break;
                // Any other inventory method is reported and skipped without being counted.
                default:
                    result.Notes.Add($"product_id={productId}: the product does not use independent stock management.");
                    result.LogLevel = BaseLinkerLogLevel.Warning;
                    continue;
            }
        }

        // Summary lists applied against requested elements; at most the first 50 notes are
        // appended to keep it bounded.
        result.Response = new JObject { ["counter"] = counter };
        result.Count = counter;
        result.Summary = $"Updated stock for {counter} of {elements.Count} product variants{(settings.TestMode ? " (test mode)" : string.Empty)}." +
            (result.Notes.Any() ? "; " + string.Join("; ", result.Notes.Take(50)) : string.Empty);
        return result;
    }

    /// <summary>
    /// Sets gross prices from BaseLinker. A positive promotional price takes precedence over the
    /// regular price. The value is converted to net when the store stores prices without tax, then
    /// written to the combination or to the product.
    /// </summary>
    public virtual async Task<ConnectorResult> ProductsPriceUpdateAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request)
    {
        var elements = ValidateItemsLimit(request);
        var context = await BuildContextAsync(store, settings);
        var result = new ConnectorResult { LogType = BaseLinkerLogType.PriceUpdate, IsWrite = true };
        var counter = 0;

        foreach (var element in elements)
        {
            var productId = ConnectorRequest.ParseInt(ConnectorRequest.GetString(element, "product_id")) ?? 0;
            var variantId = ConnectorRequest.ParseInt(ConnectorRequest.GetString(element, "variant_id")) ?? 0;
            var price = ConnectorRequest.ParseDecimal(ConnectorRequest.GetString(element, "price")) ?? 0m;
            var promotion = ConnectorRequest.ParseDecimal(ConnectorRequest.GetString(element, "price_promotion")) ?? 0m;
            var product = await GetProductInStoreAsync(productId, store);
            // A missing or non-positive price counts as 0, so an element is rejected only when
            // both the promotion and the regular price are absent or non-positive.
            var gross = promotion > 0 ? promotion : price;
            if (product == null || gross <= 0)
            {
                result.Notes.Add($"product_id={productId}, variant_id={variantId}: {(product == null ? "product was not found" : "invalid price value")}.");
                result.LogLevel = BaseLinkerLogLevel.Warning;
                continue;
            }

            // The tax rate is looked up before the variant check. It comes from the per-call cache
            // in the context when the tax category was already seen.
            var rate = await GetTaxRateAsync(product, context);
            ProductAttributeCombination combination = null;
            if (variantId > 0)
            {
                combination = await _productAttributeService.GetProductAttributeCombinationByIdAsync(variantId);
                if (combination == null || combination.ProductId != product.Id)
                {
                    result.Notes.Add($"product_id={productId}, variant_id={variantId}: requested variant was not found on the product.");
                    result.LogLevel = BaseLinkerLogLevel.Warning;
                    continue;
                }
            }

            if (settings.TestMode)
            {
                result.Notes.Add($"product_id={productId}, variant_id={variantId}: test mode, price={gross.ToString(CultureInfo.InvariantCulture)}.");
                counter++;
                continue;
            }

            // For a variant, only the combination's overridden price is set to the effective net
            // price; the old price is not changed.
            if (combination != null)
            {
                combination.OverriddenPrice = ToNetPrice(gross, rate);
                await _productAttributeService.UpdateProductAttributeCombinationAsync(combination);
            }
            else
            {
                product.Price = ToNetPrice(gross, rate);
                // With a promotion, the regular price is kept as the old price only when the
                // UpdateOldPrice setting is enabled and the regular price is positive.
                if (promotion > 0 && settings.UpdateOldPrice && price > 0)
                    product.OldPrice = ToNetPrice(price, rate);
                product.UpdatedOnUtc = DateTime.UtcNow;
                await _productService.UpdateProductAsync(product);
            }
            counter++;
        }

        result.Response = new JObject { ["counter"] = counter };
        result.Count = counter;
        result.Summary = $"Updated prices for {counter} of {elements.Count} product variants{(settings.TestMode ? " (test mode)" : string.Empty)}." +
            (result.Notes.Any() ? "; " + string.Join("; ", result.Notes.Take(50)) : string.Empty);
        return result;
    }

    /// <summary>
    /// Collects the per-call values shared by the catalog routines. Tax rates cached in the
    /// returned context live only as long as this one call.
    /// </summary>
    private async Task<CatalogContext> BuildContextAsync(Store store, BaseLinkerSettings settings)
    {
        // Language falls back from the configured catalog language to the store default, then to
        // the first language available for the store, and finally to 0.
        var languageId = settings.CatalogLanguageId > 0 ? settings.CatalogLanguageId : store.DefaultLanguageId;
        if (languageId <= 0)
        {
            var fallbackLanguage = (await _languageService.GetAllLanguagesAsync(storeId: store.Id)).FirstOrDefault();
            languageId = fallbackLanguage?.Id ?? 0;
        }

        // The currency code comes from the primary store currency and becomes an empty string if
        // that currency cannot be loaded.
        var primaryCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
        var storeUrl = store.Url ?? string.Empty;
        // A trailing slash is guaranteed so the URL can serve as the base for picture URLs.
        if (!storeUrl.EndsWith('/'))
            storeUrl += "/";
        return new CatalogContext
        {
            Store = store,
            Settings = settings,
            LanguageId = languageId,
            CurrencyCode = primaryCurrency?.CurrencyCode ?? string.Empty,
            DefaultCustomer = await _customerService.GetOrCreateBackgroundTaskUserAsync(),
            StoreUrl = storeUrl
        };
    }

    /// <summary>Pobiera produkt i potwierdza jego przypisanie do dostepnego sklepu.</summary>
    private async Task<Product> GetProductInStoreAsync(int productId, Store store)
    {
        // Non-positive ids short-circuit without a database call.
        if (productId <= 0) return null;
        var product = await _productService.GetProductByIdAsync(productId);
        if (product == null || product.Deleted || !await _storeMappingService.AuthorizeAsync(product, store.Id))
            return null;
        return product;
    }

    /// <summary>
    /// Builds an unexecuted query of non-deleted simple products, limited to published ones unless
    /// unpublished products are included and to products mapped to the store. Callers order, count
    /// and page it.
    /// </summary>
    private async Task<IQueryable<Product>> GetExportableProductsAsync(Store store, BaseLinkerSettings settings)
    {
        var query = _productRepository.Table.Where(product =>
            !product.Deleted &&
            product.ProductTypeId == (int)ProductType.SimpleProduct);
        if (!settings.IncludeUnpublishedProducts)
            query = query.Where(product => product.Published);
        return await _storeMappingService.ApplyStoreMapping(query, store.Id);
    }

    /// <summary>
    /// Resolves the gram and millimetre measures once per service instance. If a keyword is not
    /// found, the field stays null and values pass through unconverted.
    /// </summary>
    private async Task EnsureMeasuresAsync()
    {
        if (_measuresLoaded) return;
        _weightMeasure = await _measureService.GetMeasureWeightBySystemKeywordAsync("grams");
        _dimensionMeasure = await _measureService.GetMeasureDimensionBySystemKeywordAsync("millimetres");
        _measuresLoaded = true;
    }

    /// <summary>
    /// Converts a weight from the primary measure to grams when that measure exists and rounds to
    /// three decimal places.
    /// </summary>
    private async Task<decimal> GetWeightAsync(decimal value)
    {
        await EnsureMeasuresAsync();
        var converted = _weightMeasure == null ? value : await _measureService.ConvertFromPrimaryMeasureWeightAsync(value, _weightMeasure);
        return Math.Round(converted, 3);
    }

    /// <summary>
    /// Converts a dimension from the primary measure to millimetres when that measure exists and
    /// rounds to two decimal places.
    /// </summary>
    private async Task<decimal> GetDimensionAsync(decimal value)
    {
        await EnsureMeasuresAsync();
        var converted = _dimensionMeasure == null ? value : await _measureService.ConvertFromPrimaryMeasureDimensionAsync(value, _dimensionMeasure);
        return Math.Round(converted, 2);
    }

    /// <summary>
    /// Computes the quantity reported for a product from the page lookups. A product missing from a
    /// lookup yields an empty sequence and so a sum of 0.
    /// </summary>
    private static int GetAvailableQuantity(Product product, CatalogData data, BaseLinkerSettings settings)
    {
        int quantity = product.ManageInventoryMethodId switch
        {
            (int)ManageInventoryMethod.ManageStock when product.UseMultipleWarehouses => data.InventoryByProduct[product.Id]
                .Where(item => settings.StockWarehouseId <= 0 || item.WarehouseId == settings.StockWarehouseId)
                .Sum(item => item.StockQuantity - item.ReservedQuantity),
            (int)ManageInventoryMethod.ManageStock => product.StockQuantity,
            (int)ManageInventoryMethod.ManageStockByAttributes => data.CombinationsByProduct[product.Id].Sum(item => Math.Max(0, item.StockQuantity)),
            _ => settings.UnmanagedStockQuantity
        };
        // Whatever the source, negative totals are reported as 0.
        return Math.Max(0, quantity);
    }

    /// <summary>
    /// When stock is kept per combination, each combination reports its own stock floored at 0.
    /// Otherwise every combination reports the product's total available quantity.
    /// </summary>
    private static int GetCombinationQuantity(Product product, ProductAttributeCombination combination, int availableQuantity)
    {
        return product.ManageInventoryMethodId == (int)ManageInventoryMethod.ManageStockByAttributes ? Math.Max(0, combination.StockQuantity) : availableQuantity;
    }

    /// <summary>
    /// Uses the stored product price unless discounts are enabled, in which case the final price
    /// for the background-task customer in this store is used.
    /// </summary>
    private async Task<decimal> GetPriceAsync(Product product, CatalogContext context)
    {
        if (!context.Settings.ApplyDiscountsToCatalogPrices) return product.Price;
        var pricing = await _priceCalculationService.GetFinalPriceAsync(product, context.DefaultCustomer, context.Store, includeDiscounts: true);
        return pricing.finalPrice;
    }

    /// <summary>
    /// Gets the percentage tax rate for the product's tax category. It asks the tax service with a
    /// nominal price of 100 and the context's customer, then caches the result per category, so
    /// later products sharing the category reuse the first rate. Tax-exempt products return 0 and
    /// are not cached.
    /// </summary>
    private async Task<decimal> GetTaxRateAsync(Product product, CatalogContext context)
    {
        if (product.IsTaxExempt) return 0m;
        if (context.TaxRates.TryGetValue(product.TaxCategoryId, out var cached)) return cached;
        var tax = await _taxService.GetProductPriceAsync(product, product.TaxCategoryId, 100m, true, context.DefaultCustomer, false);
        context.TaxRates[product.TaxCategoryId] = tax.taxRate;
        return tax.taxRate;
    }

    /// <summary>
    /// Net price from gross: divided by (1 + rate/100) only when stored prices exclude tax and the
    /// rate is positive. For example, 123 at 23% gives 100.0000. Otherwise the value is only
    /// rounded to four decimal places.
    /// </summary>
    private decimal ToNetPrice(decimal value, decimal rate)
    {
        return !_taxSettings.PricesIncludeTax && rate > 0 ? Math.Round(value / (1m + rate / 100m), 4) : Math.Round(value, 4);
    }

    /// <summary>
    /// Inverse of ToNetPrice for export: 100 at 23% gives 123.00. The result is rounded to two
    /// decimal places in both branches.
    /// </summary>
    private decimal ToGrossPrice(decimal value, decimal rate) => !_taxSettings.PricesIncludeTax && rate > 0 ? Math.Round(value * (1m + rate / 100m), 2) : Math.Round(value, 2);

    /// <summary>
    /// An overridden combination price wins outright. Otherwise each selected attribute value adds
    /// its adjustment: a fixed amount, or a percentage of the base price. A base of 100 with +10
    /// and +5% gives 115.
    /// </summary>
    private async Task<decimal> GetAttributesValueAsync(ProductAttributeCombination combination, decimal basePrice)
    {
        if (combination.OverriddenPrice.HasValue) return combination.OverriddenPrice.Value;
        var value = basePrice;
        foreach (var attributeValue in await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml))
            value += attributeValue.PriceAdjustmentUsePercentage ? basePrice * attributeValue.PriceAdjustment / 100m : attributeValue.PriceAdjustment;
        return value;
    }

    /// <summary>
    /// Resolves picture URLs against the store URL without falling back to a default picture. Null
    /// pictures and empty URLs are skipped, so the list may be shorter than the input.
    /// </summary>
    private async Task<List<string>> GetImagesAsync(IEnumerable<Picture> pictures, CatalogContext context)
    {
        var result = new List<string>();
        foreach (var picture in pictures)
        {
            if (picture == null) continue;
            var url = (await _pictureService.GetPictureUrlAsync(picture, showDefaultPicture: false, storeLocation: context.StoreUrl)).Url;
            if (!string.IsNullOrEmpty(url)) result.Add(url);
        }
        return result;
    }

    /// <summary>
    /// Loads the pictures mapped to the combination; any that cannot be found arrive as null and
    /// are dropped by GetImagesAsync.
    /// </summary>
    private async Task<List<string>> GetCombinationImagesAsync(ProductAttributeCombination combination, CatalogContext context)
    {
        var pictures = new List<Picture>();
        foreach (var mapping in await _productAttributeService.GetProductAttributeCombinationPicturesAsync(combination.Id))
            pictures.Add(await _pictureService.GetPictureByIdAsync(mapping.PictureId));
        return await GetImagesAsync(pictures, context);
    }

    /// <summary>
    /// Builds name/value pairs from the product's specification attributes in the context language.
    /// Options or specifications that cannot be loaded, and blank values, are skipped.
    /// </summary>
    private async Task<List<string[]>> GetAttributesAsync(Product product, CatalogContext context)
    {
        var items = new List<(string Feature, string Value)>();
        foreach (var mapping in await _specificationAttributeService.GetProductSpecificationAttributesAsync(product.Id, 0))
        {
            var option = await _specificationAttributeService.GetSpecificationAttributeOptionByIdAsync(mapping.SpecificationAttributeOptionId);
            if (option == null) continue;
            var specification = await _specificationAttributeService.GetSpecificationAttributeByIdAsync(option.SpecificationAttributeId);
            if (specification == null) continue;
            var feature = await _localizationService.GetLocalizedAsync(specification, specification => specification.Name, context.LanguageId);
            // A type id of 0 uses the option's localized name; any other type uses the mapping's
            // custom value as entered.
            var value = mapping.AttributeTypeId == 0
                ? await _localizationService.GetLocalizedAsync(option, option => option.Name, context.LanguageId)
                : mapping.CustomValue;
            if (!string.IsNullOrWhiteSpace(value)) items.Add((feature, value.Trim()));
        }
        // Values sharing a feature name are merged, so Color: Red and Color: Blue become ["Color",
        // "Red, Blue"].
        return items.GroupBy(feature => feature.Feature).Select(group => new[] { group.Key, string.Join(", ", group.Select(feature => feature.Value)) }).ToList();
    }

    /// <summary>
    /// Builds name/value pairs for the attributes selected in the combination's AttributesXml.
    /// </summary>
    private async Task<List<string[]>> GetCombinationAttributesAsync(ProductAttributeCombination combination, CatalogContext context)
    {
        var result = new List<string[]>();
        foreach (var mapping in await _productAttributeParser.ParseProductAttributeMappingsAsync(combination.AttributesXml))
        {
            var attribute = await _productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId);
            if (attribute == null) continue;
            var feature = await _localizationService.GetLocalizedAsync(attribute, attribute => attribute.Name, context.LanguageId);
            var values = new List<string>();
            // Attributes with predefined values use the localized value names; other attributes
            // use the raw values stored in the XML.
            if (mapping.ShouldHaveValues())
            {
                foreach (var value in await _productAttributeParser.ParseProductAttributeValuesAsync(combination.AttributesXml, mapping.Id))
                    values.Add(await _localizationService.GetLocalizedAsync(value, value => value.Name, context.LanguageId));
            }
            else values.AddRange(_productAttributeParser.ParseValues(combination.AttributesXml, mapping.Id));
            // Attributes with no selected value are left out.
            if (values.Any()) result.Add(new[] { feature, string.Join(", ", values) });
        }
        return result;
    }

    /// <summary>
    /// Returns the "products" array of an update request, or throws a connector error when it holds
    /// more than the allowed number of items or none at all.
    /// </summary>
    private static JArray ValidateItemsLimit(ConnectorRequest request)
    {
        var elements = request.GetArray("products");
        if (elements.Count > MaxItemsPerRequest)
            throw new ConnectorException(ConnectorErrorCodes.Error, $"The request contains more than {MaxItemsPerRequest} items.");
        if (!elements.Any())
            throw new ConnectorException(ConnectorErrorCodes.Error, "The request does not contain any items.");
        return elements;
    }

    /// <summary>
    /// Shared paging routine for the price and quantity listings. Products are ordered by id so
    /// pages stay stable between calls. Each product maps to an object whose key "0" holds the
    /// product value and whose other keys are combination ids.
    /// </summary>
    private async Task<ConnectorResult> ProductsPricingAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request, bool prices)
    {
        var context = await BuildContextAsync(store, settings);
        // Pages are 1-based; missing, zero or negative page numbers are treated as page 1.
        var page = Math.Max(1, request.GetInt("page", 1));
        var catalogProducts = await GetExportableProductsAsync(store, settings);
        var orderedProducts = catalogProducts.OrderBy(product => product.Id);
        var productCount = await orderedProducts.CountAsync();
        // Page count is the product count divided by PageSize and rounded up, so a count of 2.5
        // pages becomes 3.
        var pageCount = (int)Math.Ceiling(productCount / (decimal)PageSize);
        var pageProducts = await orderedProducts.Skip((page - 1) * PageSize).Take(PageSize).ToListAsync();
        // Combination and warehouse lookups are loaded for this page's products only, and both
        // listing branches read from them.
        var data = await LoadDataAsync(pageProducts);
        var response = new JObject();
        foreach (var product in pageProducts)
        {
            var item = new JObject();
            if (prices)
            {
                var price = await GetPriceAsync(product, context);
                var rate = await GetTaxRateAsync(product, context);
                item["0"] = ToGrossPrice(price, rate);
                foreach (var combination in data.CombinationsByProduct[product.Id])
                    item[combination.Id.ToString(CultureInfo.InvariantCulture)] = ToGrossPrice(await GetAttributesValueAsync(combination, price), rate);
            }
            else
            {
                var quantity = GetAvailableQuantity(product, data, settings);
                item["0"] = quantity;
                foreach (var combination in data.CombinationsByProduct[product.Id])
                    item[combination.Id.ToString(CultureInfo.InvariantCulture)] = GetCombinationQuantity(product, combination, quantity);
            }
            response[product.Id.ToString(CultureInfo.InvariantCulture)] = item;
        }

        // The "pages" key is added only when there is more than one page. A page past the end then
        // still returns an object holding just that key.
        if (pageCount > 1)
            response["pages"] = pageCount;

        var returned = prices ? "Returned prices" : "Returned quantity";
        return new ConnectorResult
        {
            Response = EmptyJsonAsArray(response),
            Count = pageProducts.Count,
            LogType = BaseLinkerLogType.Catalog,
            Summary = $"{returned} for {pageProducts.Count} of {productCount} products, page {page}/{Math.Max(pageCount, 1)}."
        };
    }

    /// <summary>
    /// Turns an empty object into an empty JSON array, so an empty result serializes as [] instead
    /// of {}.
    /// </summary>
    private static object EmptyJsonAsArray(JObject value) => value.Count == 0 ? new JArray() : value;

    /// <summary>
    /// Per-call state built by BuildContextAsync and passed to the pricing, tax, image and
    /// attribute helpers.
    /// </summary>
    private class CatalogContext
    {
        public Store Store { get; set; }
        public BaseLinkerSettings Settings { get; set; }
        public int LanguageId { get; set; }
        public string CurrencyCode { get; set; }
        public Customer DefaultCustomer { get; set; }
        public string StoreUrl { get; set; }
        /// <summary>
        /// Tax rate per tax category id, filled lazily by GetTaxRateAsync.
        /// </summary>
        public Dictionary<int, decimal> TaxRates { get; } = new();
    }

    /// <summary>
    /// Page-level lookups keyed by product id. Indexing a key with no entries yields an empty
    /// sequence, so callers need no existence check.
    /// </summary>
    private class CatalogData
    {
        public ILookup<int, ProductAttributeCombination> CombinationsByProduct { get; set; }
        public ILookup<int, ProductWarehouseInventory> InventoryByProduct { get; set; }
    }
}
