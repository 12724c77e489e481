/*
 * Drives the connector's catalog actions straight through IBaseLinkerConnectorService.ExecuteAsync
 * without HTTP: SeedAsync writes a small catalog, CallAsync runs one action for the first store
 * with its current settings and returns the serialized answer as JSON, and AssertJson or ListAsync
 * compare it. Tests that change data read the rows back through GetAsync. Prices go out gross,
 * worked from the net price and the tax category's rate, and stock goes out as free quantity; the
 * seeded numbers are picked so each rule shows in the expected JSON.
 */
using LinqToDB.Data;
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Services;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Seo;
using Nop.Core.Domain.Tax;
using Nop.Data;
using Nop.Services.Configuration;
using Nop.Services.Stores;

namespace MelveVo.Plugin.Misc.BaseLinker.Tests;

public class CatalogConnectorTests
{
    /// <summary>Shirt: by attributes (Red, Blue), 23% tax. Cap: two warehouses, 8% tax. Mug: own stock 0, tax exempt.</summary>
    private record Catalog(int Shirt, int Red, int Blue, int Cap, int North, int South, int Mug, int Clothes, int Shirts, int Picture);

    /// <summary>
    /// Seeds tax rates of 23% for category 1 and 8% for category 2, a Clothes &gt; Shirts tree, the
    /// three products the record describes and an unpublished Hidden product.
    /// </summary>
    private static Task<Catalog> SeedAsync(TestHost host) => host.RunAsync(async services =>
    {
        // Inserts through TestHost.InsertAsync and hands the entity back, so its Id can link later
        // rows.
        Task<T> Add<T>(T entity) where T : BaseEntity => TestHost.InsertAsync(services, entity);
        await Add(new TaxRate { TaxCategoryId = 1, Percentage = 23 });
        await Add(new TaxRate { TaxCategoryId = 2, Percentage = 8 });
        var clothes = await Add(new Category { Name = "Clothes", Published = true });
        var shirts = await Add(new Category { Name = "Shirts", ParentCategoryId = clothes.Id, Published = true });

        var shirt = await Add(new Product { ProductType = ProductType.SimpleProduct, Name = "Shirt", Sku = "SH", Gtin = "5900000000001", Published = true, TaxCategoryId = 1,
            ManageInventoryMethod = ManageInventoryMethod.ManageStockByAttributes, Price = 100, Weight = 0.5m, Length = 0.3m, Width = 0.2m, Height = 0.01m, FullDescription = "Cotton shirt" });
        var color = await Add(new ProductAttribute { Name = "Color" });
        var mapping = await Add(new ProductAttributeMapping { ProductId = shirt.Id, ProductAttributeId = color.Id, AttributeControlTypeId = 1 });
        // Red adds 10 to the price while Blue, below, gets an overridden price of 80, so the two
        // variant prices are worked differently.
        var redValue = await Add(new ProductAttributeValue { ProductAttributeMappingId = mapping.Id, Name = "Red", PriceAdjustment = 10 });
        var blueValue = await Add(new ProductAttributeValue { ProductAttributeMappingId = mapping.Id, Name = "Blue" });
        // Builds the AttributesXml that ties a combination to one value of the Color mapping.
        string Xml(int valueId) => $"<Attributes><ProductAttribute ID=\"{mapping.Id}\"><ProductAttributeValue><Value>{valueId}</Value></ProductAttributeValue></ProductAttribute></Attributes>";
        var red = await Add(new ProductAttributeCombination { ProductId = shirt.Id, AttributesXml = Xml(redValue.Id), StockQuantity = 5, Sku = "SH-R" });
        var blue = await Add(new ProductAttributeCombination { ProductId = shirt.Id, AttributesXml = Xml(blueValue.Id), StockQuantity = 3, Sku = "SH-B", OverriddenPrice = 80 });
        await Add(new ProductCategory { ProductId = shirt.Id, CategoryId = shirts.Id });
        var picture = await Add(new Picture { MimeType = "image/png", SeoFilename = "shirt" });
        await Add(new ProductPicture { ProductId = shirt.Id, PictureId = picture.Id });
        // Only Red gets the picture, so Blue's variant has no images.
        await Add(new ProductAttributeCombinationPicture { ProductAttributeCombinationId = red.Id, PictureId = picture.Id });
        var maker = await Add(new Manufacturer { Name = "Acme", Published = true });
        await Add(new ProductManufacturer { ProductId = shirt.Id, ManufacturerId = maker.Id });
        await Add(new UrlRecord { EntityId = shirt.Id, EntityName = nameof(Product), Slug = "shirt", IsActive = true });
        var material = await Add(new SpecificationAttribute { Name = "Material" });
        var cotton = await Add(new SpecificationAttributeOption { SpecificationAttributeId = material.Id, Name = "Cotton" });
        await Add(new ProductSpecificationAttribute { ProductId = shirt.Id, SpecificationAttributeOptionId = cotton.Id });

        var cap = await Add(new Product { ProductType = ProductType.SimpleProduct, Name = "Cap", Sku = "CP", Published = true, TaxCategoryId = 2,
            ManageInventoryMethod = ManageInventoryMethod.ManageStock, UseMultipleWarehouses = true, Price = 50 });
        // North holds 7 with 2 reserved, so its free stock is 5; with South's 4 the cap has 9.
        var north = await Add(new ProductWarehouseInventory { ProductId = cap.Id, WarehouseId = 1, StockQuantity = 7, ReservedQuantity = 2 });
        var south = await Add(new ProductWarehouseInventory { ProductId = cap.Id, WarehouseId = 2, StockQuantity = 4 });
        await Add(new ProductCategory { ProductId = cap.Id, CategoryId = clothes.Id });
        var mug = await Add(new Product { ProductType = ProductType.SimpleProduct, Name = "Mug", Sku = "MG", Gtin = "5900000000002", Published = true, IsTaxExempt = true, TaxCategoryId = 1,
            ManageInventoryMethod = ManageInventoryMethod.ManageStock, Price = 12.5m });
        // Unpublished, so it is in no answer although it has stock and a price.
        await Add(new Product { ProductType = ProductType.SimpleProduct, Name = "Hidden", Price = 1, StockQuantity = 1, ManageInventoryMethod = ManageInventoryMethod.ManageStock });
        return new Catalog(shirt.Id, red.Id, blue.Id, cap.Id, north.Id, south.Id, mug.Id, clothes.Id, shirts.Id, picture.Id);
    });

    /// <summary>
    /// Values become strings in the invariant culture, so decimals use a dot, and action is set
    /// last, overriding any field of that name. The answer is serialized as the connector sends it
    /// and parsed back, and a ConnectorException is not caught, so it reaches the test.
    /// </summary>
    private static Task<JToken> CallAsync(TestHost host, string action, params (string Key, object Value)[] fields) => host.RunAsync(async services =>
    {
        var store = (await services.GetRequiredService<IStoreService>().GetAllStoresAsync())[0];
        var settings = await services.GetRequiredService<ISettingService>().LoadSettingAsync<BaseLinkerSettings>(store.Id);
        var values = fields.ToDictionary(field => field.Key, field => Convert.ToString(field.Value, System.Globalization.CultureInfo.InvariantCulture));
        values["action"] = action;
        var result = await services.GetRequiredService<IBaseLinkerConnectorService>().ExecuteAsync(store, settings, new ConnectorRequest(values, "127.0.0.1"));
        return JToken.Parse(ConnectorJson.Serialize(result.Response));
    });

    private static Task<T> GetAsync<T>(TestHost host, int id) where T : BaseEntity =>
        host.RunAsync(services => services.GetRequiredService<IRepository<T>>().GetByIdAsync(id));

    /// <summary>
    /// Prints the actual JSON as the failure message.
    /// </summary>
    private static void AssertJson(string expected, JToken actual) =>
        Assert.True(JToken.DeepEquals(JToken.Parse(expected), actual), actual.ToString());

    /// <summary>
    /// Gives the product ids in the order the answer lists them, joined by commas, or an empty
    /// string when the answer is not an object.
    /// </summary>
    private static async Task<string> ListAsync(TestHost host, params (string, object)[] filters) =>
        string.Join(",", (await CallAsync(host, "ProductsList", filters)) is JObject list ? list.Properties().Select(property => property.Name) : []);

    [Fact]
    public async Task FileVersion_reports_platform_version_and_standard()
    {
        await using var host = await TestHost.StartAsync(licensed: true);

        AssertJson("{'platform':'nopCommerce','version':'1.00','standard':4}", await CallAsync(host, "FileVersion"));
    }

    [Fact]
    public async Task SupportedMethods_lists_the_catalog_actions_the_settings_offer()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        // Subset only requires these methods to be present, so other offered methods do not fail
        // it.
        await host.ChangeSettingsAsync<BaseLinkerSettings>(settings => settings.AllowPriceUpdate = false);

        var methods = (await CallAsync(host, "SupportedMethods")).Values<string>().ToList();
        Assert.Subset(methods.ToHashSet(), new HashSet<string> { "FileVersion", "ProductsCategories", "ProductsList", "ProductsData", "ProductsPrices", "ProductsQuantity", "ProductsQuantityUpdate" });
        Assert.DoesNotContain("ProductsPriceUpdate", methods);
    }

    [Fact]
    public async Task ProductsCategories_gives_each_category_its_path()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var catalog = await SeedAsync(host);

        // Each category id maps to its full path, parent first, joined by " > ".
        AssertJson($"{{'{catalog.Clothes}':'Clothes','{catalog.Shirts}':'Clothes > Shirts'}}", await CallAsync(host, "ProductsCategories"));
    }

    [Fact]
    public async Task ProductsList_gives_name_quantity_gross_price_ean_and_sku_of_exportable_products()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var c = await SeedAsync(host);

        // Shirt: net 100 at 23% gives 123, and its stock is the variants' 5 + 3 = 8. Cap: 50 at 8%
        // gives 54, and 9 is the free stock of both warehouses. Mug: tax exempt, so 12.5 stays,
        // with own stock 0.
        AssertJson($@"{{'{c.Shirt}':{{'name':'Shirt','quantity':8,'price':123.0,'ean':'5900000000001','sku':'SH'}},
            '{c.Cap}':{{'name':'Cap','quantity':9,'price':54.0,'ean':'','sku':'CP'}},
            '{c.Mug}':{{'name':'Mug','quantity':0,'price':12.5,'ean':'5900000000002','sku':'MG'}}}}", await CallAsync(host, "ProductsList"));
    }

    [Fact]
    public async Task ProductsData_gives_details_features_images_and_variants_or_only_images()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var c = await SeedAsync(host);
        // Picture URLs carry the picture id padded to seven digits and the SEO filename.
        var image = $"http://localhost/images/thumbs/{c.Picture:0000000}_shirt.png";

        // Length 0.3, width 0.2 and height 0.01 go out as 30, 20 and 1, while weight stays 0.5.
        // Red is (100 + 10) × 1.23 = 135.3 and Blue's overridden 80 × 1.23 = 98.4; the cap, with
        // no variants, gets an empty array.
        AssertJson($@"{{'{c.Shirt}':{{'sku':'SH','ean':'5900000000001','name':'Shirt','quantity':8,'price':123.0,'currency':'PLN','tax':23.0,
            'weight':0.5,'height':1.0,'length':30.0,'width':20.0,'description':'Cotton shirt','man_name':'Acme','category_id':'{c.Shirts}',
            'category_name':'Clothes > Shirts','url':'http://localhost/shirt','images':['{image}'],'features':[['Material','Cotton']],'variants':{{
              '{c.Red}':{{'full_name':'Shirt Red','name':'Red','sku':'SH-R','ean':'','quantity':5,'price':135.3,'images':['{image}'],'features':[['Color','Red']]}},
              '{c.Blue}':{{'full_name':'Shirt Blue','name':'Blue','sku':'SH-B','ean':'','quantity':3,'price':98.4,'images':[],'features':[['Color','Blue']]}}}}}},
            '{c.Cap}':{{'sku':'CP','ean':'','name':'Cap','quantity':9,'price':54.0,'currency':'PLN','tax':8.0,'weight':0.0,'height':0.0,'length':0.0,'width':0.0,
            'description':'','man_name':'','category_id':'{c.Clothes}','category_name':'Clothes','url':'http://localhost/','images':[],'features':[],'variants':[]}}}}",
            await CallAsync(host, "ProductsData", ("products_id", $"{c.Shirt},{c.Cap}")));
        // With only_images set, each product carries just its images.
        AssertJson($"{{'{c.Shirt}':{{'images':['{image}']}},'{c.Mug}':{{'images':[]}}}}", await CallAsync(host, "ProductsData", ("products_id", $"{c.Shirt},{c.Mug}"), ("only_images", 1)));
        // One id over MaxProductsDataIds makes the call throw with the bad-parameters error code.
        var tooMany = string.Join(",", Enumerable.Range(1, BaseLinkerDefaults.MaxProductsDataIds + 1));
        Assert.Equal(BaseLinkerDefaults.ErrorBadParameters, (await Assert.ThrowsAsync<ConnectorException>(() => CallAsync(host, "ProductsData", ("products_id", tooMany)))).ErrorCode);
    }

    [Fact]
    public async Task ProductsPrices_gives_gross_prices_under_key_0_and_per_variant()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var c = await SeedAsync(host);

        // Key 0 holds the main product's gross price and each variant id its own, worked as in the
        // ProductsData test.
        AssertJson($"{{'{c.Shirt}':{{'0':123.0,'{c.Red}':135.3,'{c.Blue}':98.4}},'{c.Cap}':{{'0':54.0}},'{c.Mug}':{{'0':12.5}}}}", await CallAsync(host, "ProductsPrices"));
    }

    [Fact]
    public async Task ProductsQuantity_gives_stock_under_key_0_and_per_variant()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var c = await SeedAsync(host);

        // Key 0 holds the product's free stock, which for the shirt is the sum of its variants.
        AssertJson($"{{'{c.Shirt}':{{'0':8,'{c.Red}':5,'{c.Blue}':3}},'{c.Cap}':{{'0':9}},'{c.Mug}':{{'0':0}}}}", await CallAsync(host, "ProductsQuantity"));
    }

    [Fact]
    public async Task ProductsQuantityUpdate_sets_stock_and_counts_the_items()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var c = await SeedAsync(host);

        // The products field is a JSON array here; the price update below posts its list as
        // indexed form fields instead.
        AssertJson("{'counter':1}", await CallAsync(host, "ProductsQuantityUpdate", ("products", $"[{{\"product_id\":{c.Mug},\"variant_id\":0,\"operation\":\"set\",\"quantity\":20}}]")));
        Assert.Equal(20, (await GetAsync<Product>(host, c.Mug)).StockQuantity);
    }

    [Fact]
    public async Task ProductsPriceUpdate_stores_the_net_price_and_counts_the_items()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var c = await SeedAsync(host);

        // 246 gross at 23% is stored as 246 / 1.23 = 200 net.
        AssertJson("{'counter':1}", await CallAsync(host, "ProductsPriceUpdate", ("products[0][product_id]", c.Shirt), ("products[0][variant_id]", 0), ("products[0][price]", "246.00")));
        Assert.Equal(200m, (await GetAsync<Product>(host, c.Shirt)).Price);
    }

    [Fact]
    public async Task Stock_update_sets_or_changes_by_the_inventory_method()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var c = await SeedAsync(host);
        Task<JToken> Update(int product, int variant, string operation, int quantity) => CallAsync(host, "ProductsQuantityUpdate",
            ("products", new JArray(new JObject { ["product_id"] = product, ["variant_id"] = variant, ["operation"] = operation, ["quantity"] = quantity }).ToString()));

        // own stock
        await Update(c.Mug, 0, "set", 20);
        // Set to 20 above, then changed by -3, leaving 17.
        await Update(c.Mug, 0, "change", -3);
        Assert.Equal(17, (await GetAsync<Product>(host, c.Mug)).StockQuantity);

        // by attributes: the variant's stock; the main product has none
        await Update(c.Shirt, c.Red, "change", 2);
        await Update(c.Shirt, c.Blue, "set", 10);
        AssertJson("{'counter':0}", await Update(c.Shirt, 0, "set", 1));
        Assert.Equal(7, (await GetAsync<ProductAttributeCombination>(host, c.Red)).StockQuantity);
        Assert.Equal(10, (await GetAsync<ProductAttributeCombination>(host, c.Blue)).StockQuantity);

        // multiple warehouses: "set" aims at the free stock of all warehouses (5 + 4), the change lands in the first row
        await Update(c.Cap, 0, "set", 15);
        await Update(c.Cap, 0, "change", -1);
        Assert.Equal(12, (await GetAsync<ProductWarehouseInventory>(host, c.North)).StockQuantity);
        Assert.Equal(4, (await GetAsync<ProductWarehouseInventory>(host, c.South)).StockQuantity);

        // ... or of the configured warehouse only
        await host.ChangeSettingsAsync<BaseLinkerSettings>(settings => settings.StockWarehouseId = 2);
        // With warehouse 2 configured, set 1 writes South only, and the quantity answer below
        // counts that warehouse alone, giving the cap 1 and the shirt 7 + 10 = 17.
        await Update(c.Cap, 0, "set", 1);
        Assert.Equal(1, (await GetAsync<ProductWarehouseInventory>(host, c.South)).StockQuantity);
        Assert.Equal(12, (await GetAsync<ProductWarehouseInventory>(host, c.North)).StockQuantity);
        AssertJson($"{{'{c.Shirt}':{{'0':17,'{c.Red}':7,'{c.Blue}':10}},'{c.Cap}':{{'0':1}},'{c.Mug}':{{'0':17}}}}", await CallAsync(host, "ProductsQuantity"));
    }

    [Fact]
    public async Task Prices_convert_between_net_and_gross_by_the_tax_category_unless_prices_include_tax()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var c = await SeedAsync(host);
        Task<JToken> Update(int product, int variant, decimal price) => CallAsync(host, "ProductsPriceUpdate",
            ("products", new JArray(new JObject { ["product_id"] = product, ["variant_id"] = variant, ["price"] = price }).ToString()));

        // Gross in, net stored: 108 / 1.08 = 100 for the cap, 61.5 / 1.23 = 50 as Red's overridden
        // price, and 20 unchanged for the tax-exempt mug.
        await Update(c.Cap, 0, 108m);
        await Update(c.Shirt, c.Red, 61.5m);
        await Update(c.Mug, 0, 20m);
        Assert.Equal(100m, (await GetAsync<Product>(host, c.Cap)).Price);
        Assert.Equal(50m, (await GetAsync<ProductAttributeCombination>(host, c.Red)).OverriddenPrice);
        Assert.Equal(20m, (await GetAsync<Product>(host, c.Mug)).Price);
        // Red now reads 50 × 1.23 = 61.5, since its overridden price takes the place of the +10
        // adjustment.
        AssertJson($"{{'{c.Shirt}':{{'0':123.0,'{c.Red}':61.5,'{c.Blue}':98.4}},'{c.Cap}':{{'0':108.0}},'{c.Mug}':{{'0':20.0}}}}", await CallAsync(host, "ProductsPrices"));

        // Once prices include tax, prices are stored and sent as they come: 54 is stored as 54 and
        // every answer equals the stored value.
        await host.ChangeSettingsAsync<TaxSettings>(settings => settings.PricesIncludeTax = true);
        await Update(c.Cap, 0, 54m);
        Assert.Equal(54m, (await GetAsync<Product>(host, c.Cap)).Price);
        AssertJson($"{{'{c.Shirt}':{{'0':100.0,'{c.Red}':50.0,'{c.Blue}':80.0}},'{c.Cap}':{{'0':54.0}},'{c.Mug}':{{'0':20.0}}}}", await CallAsync(host, "ProductsPrices"));
    }

    [Fact]
    public async Task ProductsList_filters_sorts_limits_and_pages()
    {
        await using var host = await TestHost.StartAsync(licensed: true);
        var c = await SeedAsync(host);
        var all = $"{c.Shirt},{c.Cap},{c.Mug}";

        // Shirts holds only the shirt; the cap sits directly in Clothes.
        Assert.Equal($"{c.Shirt}", await ListAsync(host, ("category_id", c.Shirts)));
        // Both "all" and an empty value mean no category filter.
        Assert.Equal(all, await ListAsync(host, ("category_id", "all")));
        Assert.Equal(all, await ListAsync(host, ("category_id", "")));
        Assert.Equal($"{c.Cap}", await ListAsync(host, ("filter_id", c.Cap)));
        // The answer keeps its usual order, not the order of the ids asked for.
        Assert.Equal($"{c.Cap},{c.Mug}", await ListAsync(host, ("filter_ids_list", $"{c.Mug},{c.Cap}")));
        Assert.Equal($"{c.Mug}", await ListAsync(host, ("filter_ean", "5900000000002")));
        Assert.Equal($"{c.Cap}", await ListAsync(host, ("filter_sku", "CP")));
        // Name matching ignores case and finds a part of the name.
        Assert.Equal($"{c.Shirt}", await ListAsync(host, ("filter_name", "hIr")));
        // Both bounds count as inside: the cap's gross 54 equals the upper bound and its net 50
        // the lower.
        Assert.Equal($"{c.Cap}", await ListAsync(host, ("filter_price_from", "50"), ("filter_price_to", "54")));
        // Quantity 1 to 8 keeps the shirt (8) and leaves out the cap (9) and the mug (0).
        Assert.Equal($"{c.Shirt}", await ListAsync(host, ("filter_quantity_from", 1), ("filter_quantity_to", 8)));
        // 0 keeps products without stock, 1 those with some.
        Assert.Equal($"{c.Mug}", await ListAsync(host, ("filter_available", 0)));
        Assert.Equal($"{c.Shirt},{c.Cap}", await ListAsync(host, ("filter_available", 1)));
        Assert.Equal($"{c.Cap},{c.Mug},{c.Shirt}", await ListAsync(host, ("filter_sort", "name ASC")));
        // By quantity descending the cap (9) comes before the shirt (8), and the limit of 2 drops
        // the mug.
        Assert.Equal($"{c.Cap},{c.Shirt}", await ListAsync(host, ("filter_sort", "quantity DESC"), ("filter_limit", 2)));
        Assert.Equal($"{c.Shirt},{c.Cap},{c.Mug}", await ListAsync(host, ("filter_sort", "price DESC")));

        // Adds exactly one page of published products by bulk copy, so the total is one page plus
        // the three seeded ones; Task.FromResult wraps the synchronous copy for RunAsync.
        await host.RunAsync(services => Task.FromResult(services.GetRequiredService<NopDataConnection>().BulkCopy(Enumerable.Range(0, BaseLinkerDefaults.ProductsPageSize)
            .Select(i => new Product { ProductType = ProductType.SimpleProduct, Name = $"Bulk {i}", Published = true, ManageInventoryMethod = ManageInventoryMethod.ManageStock }))));
        var first = (JObject)await CallAsync(host, "ProductsList");
        // The first page holds a full page of ids plus the pages key, and page 2 holds the
        // remaining 3; the one-page lists above carry no pages key.
        Assert.Equal(BaseLinkerDefaults.ProductsPageSize + 1, first.Count);
        Assert.Equal(2, (int)first["pages"]);
        Assert.Equal(3, ((JObject)await CallAsync(host, "ProductsList", ("page", 2))).Properties().Count(property => property.Name != "pages"));
    }
}
