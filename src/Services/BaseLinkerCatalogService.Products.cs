/*
 * Answers two BaseLinker connector requests about the store catalogue. ProductsListAsync builds
 * the exportable-product query and narrows it in the database by category, ids, EAN and SKU. It
 * then loads every match in chunks to compute the localized name, available quantity and gross
 * price sent to BaseLinker, and filters, sorts, limits and pages on those values in memory.
 * ProductsDataAsync returns full records, or images only, for an explicit id list, with variants
 * built from attribute combinations. Both methods get combinations and inventory through
 * LoadDataAsync and share the language, currency and store URL of the context from
 * BuildContextAsync.
 */
using System.Globalization;
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using Newtonsoft.Json.Linq;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Stores;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

public partial class BaseLinkerCatalogService
{
    /// <inheritdoc />
    public virtual async Task<ConnectorResult> ProductsListAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request)
    {
        var context = await BuildContextAsync(store, settings);
        // Pages are 1-based; a missing, zero or negative page becomes 1.
        var page = Math.Max(1, request.GetInt("page", 1));
        var query = await GetExportableProductsAsync(store, settings);
        var categoryId = request.GetFirst("category_id");
        // A missing category_id or the value all leaves the query unfiltered; an id that does not
        // parse becomes 0 and is compared with the mapping rows like any other id.
        if (categoryId != null && !categoryId.Equals("all", StringComparison.OrdinalIgnoreCase))
        {
            var id = ConnectorRequest.ParseInt(categoryId) ?? 0;
            query = query.Where(product => _productCategoryRepository.Table.Any(mapping => mapping.ProductId == product.Id && mapping.CategoryId == id));
        }
        if (request.Has("filter_id"))
        {
            var id = request.GetInt("filter_id");
            query = query.Where(product => product.Id == id);
        }
        if (request.Has("filter_ids_list"))
        {
            // Entries that are not integers are dropped, so a list with no valid entry matches no
            // product.
            var ids = request.Get("filter_ids_list").Split(',').Select(ConnectorRequest.ParseInt).Where(id => id.HasValue).Select(id => id.Value).ToList();
            query = query.Where(product => ids.Contains(product.Id));
        }
        var ean = request.GetFirst("filter_ean");
        // The EAN and SKU filters are exact matches on the product's own Gtin and Sku, not on its
        // combinations.
        if (ean != null)
            query = query.Where(product => product.Gtin == ean);
        var sku = request.GetFirst("filter_sku");
        if (sku != null)
            query = query.Where(product => product.Sku == sku);

        // names, quantities and gross prices are those sent to BaseLinker, so their filters run on the computed values
        var items = new List<(Product Product, string Name, int Quantity, decimal Price)>();
        // The whole filtered set is read into memory in id order and handled PageSize products at
        // a time, so LoadDataAsync runs one pair of queries per chunk rather than per product.
        foreach (var chunk in (await query.OrderBy(product => product.Id).ToListAsync()).Chunk(PageSize))
        {
            var data = await LoadDataAsync(chunk);
            foreach (var product in chunk)
                items.Add((product, await _localizationService.GetLocalizedAsync(product, product => product.Name, context.LanguageId), GetAvailableQuantity(product, data, settings),
                    ToGrossPrice(await GetPriceAsync(product, context), await GetTaxRateAsync(product, context))));
        }

        // These filters work on computed values, so they run in memory after the loading loop.
        var name = request.GetFirst("filter_name");
        var priceFrom = request.GetDecimal("filter_price_from");
        var priceTo = request.GetDecimal("filter_price_to");
        var quantityFrom = request.GetDecimal("filter_quantity_from");
        var quantityTo = request.GetDecimal("filter_quantity_to");
        var available = request.GetFirst("filter_available");
        // filter_available applies only when it is exactly 0 or 1: 1 keeps products with a
        // positive quantity, and 0 keeps the rest; a name filter rejects products whose localized
        // name is null.
        var matching = items.Where(item =>
            (name == null || item.Name?.Contains(name, StringComparison.OrdinalIgnoreCase) == true) &&
            (!priceFrom.HasValue || item.Price >= priceFrom) && (!priceTo.HasValue || item.Price <= priceTo) &&
            (!quantityFrom.HasValue || item.Quantity >= quantityFrom) && (!quantityTo.HasValue || item.Quantity <= quantityTo) &&
            (available is not ("0" or "1") || (item.Quantity > 0) == (available == "1")));

        // filter_sort holds a field and an optional direction, e.g. price DESC; a missing value
        // sorts by id.
        var sort = (request.GetFirst("filter_sort") ?? "id").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The field is matched case-insensitively, and an unknown field falls back to the product
        // id.
        Func<(Product Product, string Name, int Quantity, decimal Price), object> key = sort[0].ToLowerInvariant() switch
        {
            "name" => item => item.Name,
            "quantity" => item => item.Quantity,
            "price" => item => item.Price,
            _ => item => item.Product.Id
        };
        // Only DESC as the second word reverses the order; anything else sorts ascending.
        matching = sort.Length > 1 && sort[1].Equals("DESC", StringComparison.OrdinalIgnoreCase) ? matching.OrderByDescending(key) : matching.OrderBy(key);
        var limit = request.GetInt("filter_limit");
        // filter_limit caps the result before paging, so the pages cover only the first limit
        // products.
        var selected = (limit > 0 ? matching.Take(limit) : matching).ToList();
        // Pages are counted on the limited set, e.g. 250 products with a PageSize of 100 give
        // ceil(2.5) = 3 pages; a page past the end yields no items rather than an error.
        var total = (int)Math.Ceiling(selected.Count / (decimal)PageSize);
        var pageItems = selected.Skip((page - 1) * PageSize).Take(PageSize).ToList();

        var response = new JObject();
        foreach (var item in pageItems)
        {
            response[item.Product.Id.ToString(CultureInfo.InvariantCulture)] = new JObject
            {
                ["name"] = item.Name,
                ["quantity"] = item.Quantity,
                ["price"] = item.Price,
                ["ean"] = item.Product.Gtin ?? string.Empty,
                ["sku"] = item.Product.Sku ?? string.Empty
            };
        }
        // The pages key is added only when there is more than one page.
        if (total > 1)
            response["pages"] = total;

        return new ConnectorResult
        {
            Response = EmptyJsonAsArray(response),
            Count = pageItems.Count,
            LogType = BaseLinkerLogType.Catalog,
            Summary = $"Listed {pageItems.Count} of {selected.Count} products, page {page}/{Math.Max(total, 1)}."
        };
    }

    /// <inheritdoc />
    public virtual async Task<ConnectorResult> ProductsDataAsync(Store store, BaseLinkerSettings settings, ConnectorRequest request)
    {
        // Ids that do not parse or are not positive are dropped, since a null id fails the > 0
        // test; duplicates collapse before the limit is checked, and a missing products_id ends in
        // the empty-list error below.
        var ids = (request.Get("products_id") ?? string.Empty).Split(',').Select(ConnectorRequest.ParseInt).Where(id => id > 0).Select(id => id.Value).Distinct().ToList();
        if (ids.Count > BaseLinkerDefaults.MaxProductsDataIds)
            throw new ConnectorException(ConnectorErrorCodes.Error, $"The request contains more than {BaseLinkerDefaults.MaxProductsDataIds} products.");
        if (!ids.Any())
            throw new ConnectorException(ConnectorErrorCodes.Error, "The request does not contain any products (products_id).");

        var context = await BuildContextAsync(store, settings);
        var onlyImages = request.GetFlag("only_images");
        // Only exportable products are returned, so requested ids that are unknown or not
        // exportable are left out without an error; the summary shows found against requested.
        var products = await (await GetExportableProductsAsync(store, settings)).Where(product => ids.Contains(product.Id)).OrderBy(product => product.Id).ToListAsync();
        var data = await LoadDataAsync(products);
        var categories = await _categoryService.GetAllCategoriesAsync(store.Id);
        var response = new JObject();
        foreach (var product in products)
        {
            var images = new JArray(await GetImagesAsync(await _pictureService.GetPicturesByProductIdAsync(product.Id), context));
            if (onlyImages)
            {
                response[product.Id.ToString(CultureInfo.InvariantCulture)] = new JObject { ["images"] = images };
                continue;
            }

            var name = await _localizationService.GetLocalizedAsync(product, product => product.Name, context.LanguageId);
            var quantity = GetAvailableQuantity(product, data, settings);
            var price = await GetPriceAsync(product, context);
            var rate = await GetTaxRateAsync(product, context);
            // The category reported is the first mapped one by DisplayOrder that also appears in
            // the store's category list; mappings to other categories are passed over.
            var categoryIds = await _productCategoryRepository.Table.Where(mapping => mapping.ProductId == product.Id)
                .OrderBy(mapping => mapping.DisplayOrder).Select(mapping => mapping.CategoryId).ToListAsync();
            var category = categoryIds.Select(id => categories.FirstOrDefault(item => item.Id == id)).FirstOrDefault(item => item != null);
            // Only the first manufacturer mapping is used; with none, man_name is empty.
            var manufacturerMapping = (await _manufacturerService.GetProductManufacturersByProductIdAsync(product.Id)).FirstOrDefault();
            var manufacturer = manufacturerMapping == null ? null : await _manufacturerService.GetManufacturerByIdAsync(manufacturerMapping.ManufacturerId);

            var variants = new JObject();
            // A product without combinations gets an empty group from the lookup rather than a
            // missing-key error, and its variants object stays empty.
            foreach (var combination in data.CombinationsByProduct[product.Id])
            {
                var features = await GetCombinationAttributesAsync(combination, context);
                // The variant name joins the second element of each feature, e.g. features
                // Color/Red and Size/M give Red, M; full_name adds it to the product name and is
                // trimmed when the variant name is empty.
                var variantName = string.Join(", ", features.Select(feature => feature[1]));
                // A variant's price is the base price passed with the combination through
                // GetAttributesValueAsync and then made gross with the product's tax rate; its
                // quantity comes from GetCombinationQuantity using the product quantity.
                variants[combination.Id.ToString(CultureInfo.InvariantCulture)] = new JObject
                {
                    ["full_name"] = $"{name} {variantName}".Trim(),
                    ["name"] = variantName,
                    ["sku"] = combination.Sku ?? string.Empty,
                    ["ean"] = combination.Gtin ?? string.Empty,
                    ["quantity"] = GetCombinationQuantity(product, combination, quantity),
                    ["price"] = ToGrossPrice(await GetAttributesValueAsync(combination, price), rate),
                    ["images"] = new JArray(await GetCombinationImagesAsync(combination, context)),
                    ["features"] = JArray.FromObject(features)
                };
            }

            // the measure helpers give grams and millimetres; BaseLinker takes kg and cm
            response[product.Id.ToString(CultureInfo.InvariantCulture)] = new JObject
            {
                ["sku"] = product.Sku ?? string.Empty,
                ["ean"] = product.Gtin ?? string.Empty,
                ["name"] = name,
                ["quantity"] = quantity,
                ["price"] = ToGrossPrice(price, rate),
                ["currency"] = context.CurrencyCode,
                ["tax"] = Math.Round(rate, 2),
                ["weight"] = await GetWeightAsync(product.Weight) / 1000m,
                ["height"] = await GetDimensionAsync(product.Height) / 10m,
                ["length"] = await GetDimensionAsync(product.Length) / 10m,
                ["width"] = await GetDimensionAsync(product.Width) / 10m,
                ["description"] = await _localizationService.GetLocalizedAsync(product, product => product.FullDescription, context.LanguageId) ?? string.Empty,
                ["man_name"] = manufacturer == null ? string.Empty : await _localizationService.GetLocalizedAsync(manufacturer, manufacturer => manufacturer.Name, context.LanguageId),
                ["category_id"] = category?.Id.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
                ["category_name"] = category == null ? string.Empty : await _categoryService.GetFormattedBreadCrumbAsync(category, categories, separator: ">", languageId: context.LanguageId),
                ["url"] = context.StoreUrl + await _urlRecordService.GetSeNameAsync(product, context.LanguageId),
                ["images"] = images,
                ["features"] = JArray.FromObject(await GetAttributesAsync(product, context)),
                ["variants"] = (JToken)EmptyJsonAsArray(variants)
            };
        }

        // Count is the number of products found, which can be lower than the number requested.
        return new ConnectorResult
        {
            Response = EmptyJsonAsArray(response),
            Count = products.Count,
            LogType = BaseLinkerLogType.Catalog,
            Summary = $"Returned data of {products.Count} of {ids.Count} requested products{(onlyImages ? " (images only)" : string.Empty)}."
        };
    }

    /// <summary>
    /// Loads the attribute combinations and warehouse inventory of the products.
    /// </summary>
    private async Task<CatalogData> LoadDataAsync(IList<Product> products)
    {
        // Each table is read with one query for the whole product set, ordered by id, so each
        // product's group keeps id order, and products without rows get empty groups.
        var ids = products.Select(product => product.Id).ToList();
        var combinations = await _combinationRepository.Table.Where(combination => ids.Contains(combination.ProductId)).OrderBy(combination => combination.Id).ToListAsync();
        var inventory = await _inventoryRepository.Table.Where(row => ids.Contains(row.ProductId)).OrderBy(row => row.Id).ToListAsync();
        return new CatalogData
        {
            CombinationsByProduct = combinations.ToLookup(combination => combination.ProductId),
            InventoryByProduct = inventory.ToLookup(row => row.ProductId)
        };
    }
}
