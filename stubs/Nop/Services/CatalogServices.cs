// Stand-in of nopCommerce's catalog services (products, attributes, categories, specifications, prices, tax,
// pictures, measures): plain work over the SQLite repositories, only the members the plugin calls.
using System.Net;
using System.Xml;
using System.Xml.Linq;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Stores;
using Nop.Core.Domain.Tax;
using Nop.Data;

namespace Nop.Services.Catalog
{
    /// <summary>Reads attribute XML: &lt;Attributes&gt;&lt;{name} ID="id"&gt;&lt;{name}Value&gt;&lt;Value&gt;v&lt;/Value&gt;...</summary>
    internal static class AttributesXmlReader
    {
        public static Dictionary<int, List<string>> Read(string attributesXml, string elementName)
        {
            var result = new Dictionary<int, List<string>>();
            if (string.IsNullOrWhiteSpace(attributesXml))
                return result;
            XElement root;
            try { root = XElement.Parse(attributesXml); }
            catch (XmlException) { return result; }
            foreach (var node in root.Elements(elementName))
            {
                if (!int.TryParse((string)node.Attribute("ID"), out var id))
                    continue;
                if (!result.TryGetValue(id, out var values))
                    result[id] = values = [];
                values.AddRange(node.Elements(elementName + "Value").Select(value => ((string)value.Element("Value"))?.Trim() ?? string.Empty));
            }
            return result;
        }

        public static IList<string> ParseValues(string attributesXml, string elementName, int attributeId) =>
            Read(attributesXml, elementName).TryGetValue(attributeId, out var values) ? values : [];
        public static bool SameAttributes(Dictionary<int, List<string>> first, Dictionary<int, List<string>> second) =>
            first.Count == second.Count && first.All(pair => second.TryGetValue(pair.Key, out var values)
                && pair.Value.OrderBy(value => value, StringComparer.Ordinal).SequenceEqual(values.OrderBy(value => value, StringComparer.Ordinal)));
    }

    public class ProductService : IProductService
    {
        private readonly IProductAttributeParser _productAttributeParser;
        private readonly IRepository<Product> _productRepository;
        private readonly IRepository<ProductAttributeCombination> _combinationRepository;
        private readonly IRepository<ProductWarehouseInventory> _warehouseInventoryRepository;
        private readonly IRepository<StockQuantityHistory> _stockQuantityHistoryRepository;

        public ProductService(IProductAttributeParser productAttributeParser, IRepository<Product> productRepository, IRepository<ProductAttributeCombination> combinationRepository,
            IRepository<ProductWarehouseInventory> warehouseInventoryRepository, IRepository<StockQuantityHistory> stockQuantityHistoryRepository)
        {
            _productAttributeParser = productAttributeParser;
            _productRepository = productRepository;
            _combinationRepository = combinationRepository;
            _warehouseInventoryRepository = warehouseInventoryRepository;
            _stockQuantityHistoryRepository = stockQuantityHistoryRepository;
        }

        public Task<Product> GetProductByIdAsync(int productId) => _productRepository.GetByIdAsync(productId);

        public async Task<Product> GetProductBySkuAsync(string sku) => string.IsNullOrWhiteSpace(sku) ? null
            : await _productRepository.Table.Where(product => !product.Deleted && product.Sku == sku.Trim()).OrderBy(product => product.Id).FirstOrDefaultAsync();

        public Task UpdateProductAsync(Product product)
        {
            product.UpdatedOnUtc = DateTime.UtcNow;
            return _productRepository.UpdateAsync(product);
        }

        public async Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "")
        {
            if (product == null || quantityToChange == 0)
                return;
            switch (product.ManageInventoryMethod)
            {
                // After changing the stock, nopCommerce also applies the product's low-stock
                // activity and admin notifications; this stub only updates the quantity and writes
                // the history row.
                case ManageInventoryMethod.ManageStock when !product.UseMultipleWarehouses:
                    product.StockQuantity += quantityToChange;
                    await UpdateProductAsync(product);
                    await AddStockQuantityHistoryEntryAsync(product, quantityToChange, product.StockQuantity, product.WarehouseId, message);
                    break;
                case ManageInventoryMethod.ManageStock:
                    // An order reserves the quantity in the first warehouse with free stock; a return releases
                    // the reservation first and puts the rest back in stock.
                    var rows = await GetAllProductWarehouseInventoryRecordsAsync(product.Id);
                    // Only one warehouse row is changed: an order larger than that row's free
                    // stock is still reserved there in full, whereas nopCommerce spreads the
                    // reservation over several warehouses. Example: rows with 3 and 10 free and
                    // quantityToChange -5 put all 5 on the first row.
                    var row = rows.FirstOrDefault(item => quantityToChange < 0 ? item.StockQuantity - item.ReservedQuantity > 0 : item.ReservedQuantity > 0) ?? rows.FirstOrDefault();
                    if (row == null)
                        return;
                    var reserved = quantityToChange < 0 ? -quantityToChange : -Math.Min(quantityToChange, row.ReservedQuantity);
                    row.ReservedQuantity += reserved;
                    if (quantityToChange > 0)
                        row.StockQuantity += quantityToChange + reserved;
                    await UpdateProductWarehouseInventoryAsync(row);
                    await AddStockQuantityHistoryEntryAsync(product, quantityToChange, row.StockQuantity, row.WarehouseId, message);
                    break;
                case ManageInventoryMethod.ManageStockByAttributes:
                    var combination = await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml);
                    if (combination == null)
                        return;
                    combination.StockQuantity += quantityToChange;
                    await _combinationRepository.UpdateAsync(combination);
                    await AddStockQuantityHistoryEntryAsync(product, quantityToChange, combination.StockQuantity, message: message, combinationId: combination.Id);
                    break;
            }
        }

        public Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity, int warehouseId = 0, string message = "", int? combinationId = null) =>
            _stockQuantityHistoryRepository.InsertAsync(new StockQuantityHistory
            {
                ProductId = product.Id,
                CombinationId = combinationId,
                WarehouseId = warehouseId > 0 ? warehouseId : null,
                QuantityAdjustment = quantityAdjustment,
                StockQuantity = stockQuantity,
                Message = message,
                CreatedOnUtc = DateTime.UtcNow
            });
        public async Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId) =>
            await _warehouseInventoryRepository.Table.Where(row => row.ProductId == productId).OrderBy(row => row.Id).ToListAsync();
        public Task UpdateProductWarehouseInventoryAsync(ProductWarehouseInventory pwi) => _warehouseInventoryRepository.UpdateAsync(pwi);
        public async Task<string> FormatSkuAsync(Product product, string attributesXml = null) =>
            await FindCombinationAsync(product, attributesXml) is { Sku: { Length: > 0 } sku } ? sku : product.Sku;
        public async Task<string> FormatGtinAsync(Product product, string attributesXml = null) =>
            await FindCombinationAsync(product, attributesXml) is { Gtin: { Length: > 0 } gtin } ? gtin : product.Gtin;

        private async Task<ProductAttributeCombination> FindCombinationAsync(Product product, string attributesXml) =>
            string.IsNullOrEmpty(attributesXml) ? null : await _productAttributeParser.FindProductAttributeCombinationAsync(product, attributesXml);
    }

    public class ProductAttributeService : IProductAttributeService
    {
        private readonly IRepository<ProductAttribute> _productAttributeRepository;
        private readonly IRepository<ProductAttributeCombination> _combinationRepository;
        private readonly IRepository<ProductAttributeCombinationPicture> _combinationPictureRepository;

        public ProductAttributeService(IRepository<ProductAttribute> productAttributeRepository, IRepository<ProductAttributeCombination> combinationRepository,
            IRepository<ProductAttributeCombinationPicture> combinationPictureRepository)
        {
            _productAttributeRepository = productAttributeRepository;
            _combinationRepository = combinationRepository;
            _combinationPictureRepository = combinationPictureRepository;
        }

        public Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId) => _productAttributeRepository.GetByIdAsync(productAttributeId);
        public Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId) =>
            _combinationRepository.GetByIdAsync(productAttributeCombinationId);

        public async Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku) => string.IsNullOrWhiteSpace(sku) ? null
            : await _combinationRepository.Table.Where(combination => combination.Sku == sku.Trim()).OrderBy(combination => combination.Id).FirstOrDefaultAsync();

        public Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination) => _combinationRepository.UpdateAsync(combination);
        public async Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int productAttributeCombinationId) =>
            await _combinationPictureRepository.Table.Where(picture => picture.ProductAttributeCombinationId == productAttributeCombinationId).OrderBy(picture => picture.Id).ToListAsync();
    }

    public class ProductAttributeParser : IProductAttributeParser
    {
        private const string ElementName = nameof(ProductAttribute);
        private readonly IRepository<ProductAttributeMapping> _mappingRepository;
        private readonly IRepository<ProductAttributeValue> _valueRepository;
        private readonly IRepository<ProductAttributeCombination> _combinationRepository;

        public ProductAttributeParser(IRepository<ProductAttributeMapping> mappingRepository, IRepository<ProductAttributeValue> valueRepository,
            IRepository<ProductAttributeCombination> combinationRepository)
        {
            _mappingRepository = mappingRepository;
            _valueRepository = valueRepository;
            _combinationRepository = combinationRepository;
        }

        public async Task<IList<ProductAttributeMapping>> ParseProductAttributeMappingsAsync(string attributesXml)
        {
            var ids = AttributesXmlReader.Read(attributesXml, ElementName).Keys.ToList();
            if (ids.Count == 0)
                return [];
            var mappings = await _mappingRepository.Table.Where(mapping => ids.Contains(mapping.Id)).ToListAsync();
            return mappings.OrderBy(mapping => ids.IndexOf(mapping.Id)).ToList();
        }

        public async Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml, int productAttributeMappingId = 0)
        {
            var result = new List<ProductAttributeValue>();
            foreach (var mapping in await ParseProductAttributeMappingsAsync(attributesXml))
            {
                if (!mapping.ShouldHaveValues() || productAttributeMappingId > 0 && mapping.Id != productAttributeMappingId)
                    continue;
                var ids = ParseValues(attributesXml, mapping.Id).Select(value => int.TryParse(value, out var id) ? id : 0).Where(id => id > 0).ToList();
                var values = await _valueRepository.Table.Where(value => value.ProductAttributeMappingId == mapping.Id && ids.Contains(value.Id)).ToListAsync();
                result.AddRange(values.OrderBy(value => ids.IndexOf(value.Id)));
            }
            return result;
        }

        public IList<string> ParseValues(string attributesXml, int productAttributeMappingId) =>
            AttributesXmlReader.ParseValues(attributesXml, ElementName, productAttributeMappingId);

        /// <summary>
        /// Every attribute in the XML takes part in the comparison, whereas nopCommerce by default
        /// ignores attributes that are not combinable when it looks for a combination.
        /// </summary>
        public async Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml)
        {
            if (product == null)
                return null;
            var attributes = AttributesXmlReader.Read(attributesXml, ElementName);
            var combinations = await _combinationRepository.Table.Where(combination => combination.ProductId == product.Id).OrderBy(combination => combination.Id).ToListAsync();
            return combinations.FirstOrDefault(combination => AttributesXmlReader.SameAttributes(AttributesXmlReader.Read(combination.AttributesXml, ElementName), attributes));
        }
    }

    public class ProductAttributeFormatter : IProductAttributeFormatter
    {
        private readonly IProductAttributeParser _productAttributeParser;
        private readonly IProductAttributeService _productAttributeService;

        public ProductAttributeFormatter(IProductAttributeParser productAttributeParser, IProductAttributeService productAttributeService)
        {
            _productAttributeParser = productAttributeParser;
            _productAttributeService = productAttributeService;
        }

        /// <summary>
        /// The customer and store are ignored, and so are renderPrices, renderGiftCardAttributes
        /// and allowHyperlinks: no price adjustments, gift card lines or links are produced, unlike
        /// nopCommerce, which can render all three.
        /// </summary>
        public async Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />", bool htmlEncode = true,
            bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true, bool allowHyperlinks = true)
        {
            if (!renderProductAttributes)
                return string.Empty;
            var lines = new List<string>();
            foreach (var mapping in await _productAttributeParser.ParseProductAttributeMappingsAsync(attributesXml))
            {
                var name = (await _productAttributeService.GetProductAttributeByIdAsync(mapping.ProductAttributeId))?.Name;
                if (name == null)
                    continue;
                var values = mapping.ShouldHaveValues()
                    ? (await _productAttributeParser.ParseProductAttributeValuesAsync(attributesXml, mapping.Id)).Select(value => value.Name)
                    : _productAttributeParser.ParseValues(attributesXml, mapping.Id);
                lines.AddRange(values.Select(value => htmlEncode ? $"{WebUtility.HtmlEncode(name)}: {WebUtility.HtmlEncode(value)}" : $"{name}: {value}"));
            }
            return string.Join(separator, lines);
        }
    }

    public class CategoryService : ICategoryService
    {
        private readonly IRepository<Category> _categoryRepository;

        public CategoryService(IRepository<Category> categoryRepository)
        {
            _categoryRepository = categoryRepository;
        }

        /// <summary>
        /// storeId is ignored, so no store mapping or access control filters the list as it does in
        /// nopCommerce.
        /// </summary>
        public async Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false) =>
            await _categoryRepository.Table.Where(category => !category.Deleted && (showHidden || category.Published))
                .OrderBy(category => category.DisplayOrder).ThenBy(category => category.Id).ToListAsync();

        public async Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null, string separator = ">>", int languageId = 0)
        {
            var names = new List<string>();
            var visited = new HashSet<int>();
            while (category != null && visited.Add(category.Id))
            {
                // The plain Name is used whatever the languageId, whereas nopCommerce puts
                // localized category names into the breadcrumb.
                names.Insert(0, category.Name);
                var parentId = category.ParentCategoryId;
                category = parentId == 0 ? null
                    : allCategories != null ? allCategories.FirstOrDefault(item => item.Id == parentId)
                    : await _categoryRepository.GetByIdAsync(parentId) is { Deleted: false } parent ? parent : null;
            }
            return string.Join($" {separator} ", names);
        }
    }

    public class SpecificationAttributeService : ISpecificationAttributeService
    {
        private readonly IRepository<ProductSpecificationAttribute> _productSpecificationAttributeRepository;
        private readonly IRepository<SpecificationAttribute> _specificationAttributeRepository;
        private readonly IRepository<SpecificationAttributeOption> _optionRepository;

        public SpecificationAttributeService(IRepository<ProductSpecificationAttribute> productSpecificationAttributeRepository,
            IRepository<SpecificationAttribute> specificationAttributeRepository, IRepository<SpecificationAttributeOption> optionRepository)
        {
            _productSpecificationAttributeRepository = productSpecificationAttributeRepository;
            _specificationAttributeRepository = specificationAttributeRepository;
            _optionRepository = optionRepository;
        }

        public async Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0, int specificationAttributeOptionId = 0) =>
            await _productSpecificationAttributeRepository.Table
                .Where(item => (productId <= 0 || item.ProductId == productId) && (specificationAttributeOptionId <= 0 || item.SpecificationAttributeOptionId == specificationAttributeOptionId))
                .OrderBy(item => item.Id).ToListAsync();
        public Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId) => _specificationAttributeRepository.GetByIdAsync(specificationAttributeId);
        public Task<SpecificationAttributeOption> GetSpecificationAttributeOptionByIdAsync(int specificationAttributeOption) => _optionRepository.GetByIdAsync(specificationAttributeOption);
    }

    /// <summary>The stand-in has no discounts: the final price is the product's price.</summary>
    public class PriceCalculationService : IPriceCalculationService
    {
        /// <summary>
        /// customer, store and includeDiscounts are ignored: the result is the bare Price even
        /// where nopCommerce would apply tier prices or discounts.
        /// </summary>
        public Task<(decimal priceWithoutDiscounts, decimal finalPrice, decimal appliedDiscountAmount)> GetFinalPriceAsync(Product product, Customer customer, Store store, bool includeDiscounts = true) =>
            Task.FromResult((product.Price, product.Price, 0m));
    }
}
namespace Nop.Services.Tax
{
    public class TaxService : ITaxService
    {
        private readonly IRepository<TaxRate> _taxRateRepository;

        public TaxService(IRepository<TaxRate> taxRateRepository)
        {
            _taxRateRepository = taxRateRepository;
        }

        public async Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, int taxCategoryId, decimal price, bool includingTax, Customer customer, bool priceIncludesTax)
        {
            // The rate is taken from the first TaxRate row of the category and the customer is
            // ignored, whereas nopCommerce asks the active tax provider and also honours customer
            // tax exemption.
            var rate = product is { IsTaxExempt: true } ? 0m
                : (await _taxRateRepository.Table.Where(item => item.TaxCategoryId == taxCategoryId).OrderBy(item => item.Id).FirstOrDefaultAsync())?.Percentage ?? 0m;
            if (priceIncludesTax && !includingTax)
                price /= 1m + rate / 100m;
            else if (!priceIncludesTax && includingTax)
                price *= 1m + rate / 100m;
            return (price, rate);
        }
    }
}
namespace Nop.Services.Media
{
    public class PictureService : IPictureService
    {
        private readonly IRepository<Picture> _pictureRepository;
        private readonly IRepository<ProductPicture> _productPictureRepository;

        public PictureService(IRepository<Picture> pictureRepository, IRepository<ProductPicture> productPictureRepository)
        {
            _pictureRepository = pictureRepository;
            _productPictureRepository = productPictureRepository;
        }

        public Task<Picture> GetPictureByIdAsync(int pictureId) => _pictureRepository.GetByIdAsync(pictureId);

        /// <summary>The product's pictures in display order.</summary>
        public async Task<IList<Picture>> GetPicturesByProductIdAsync(int productId) =>
            await (from mapping in _productPictureRepository.Table
                   join picture in _pictureRepository.Table on mapping.PictureId equals picture.Id
                   where mapping.ProductId == productId
                   orderby mapping.DisplayOrder, mapping.Id
                   select picture).ToListAsync();

        public Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null)
        {
            storeLocation ??= "/";
            if (picture == null)
                return Task.FromResult((showDefaultPicture ? $"{storeLocation}images/default-image.png" : string.Empty, (Picture)null));
            var extension = (picture.MimeType ?? "image/jpeg").Split('/').Last().Split('+')[0];
            var seoName = string.IsNullOrEmpty(picture.SeoFilename) ? string.Empty : "_" + picture.SeoFilename;
            var size = targetSize > 0 ? $"_{targetSize}" : string.Empty;
            // Only the URL is built: unlike nopCommerce, no resized thumbnail file is written
            // under images/thumbs.
            return Task.FromResult(($"{storeLocation}images/thumbs/{picture.Id:0000000}{seoName}{size}.{extension}", picture));
        }
    }
}
namespace Nop.Services.Directory
{
    public class MeasureService : IMeasureService
    {
        private readonly IRepository<MeasureWeight> _measureWeightRepository;
        private readonly IRepository<MeasureDimension> _measureDimensionRepository;

        public MeasureService(IRepository<MeasureWeight> measureWeightRepository, IRepository<MeasureDimension> measureDimensionRepository)
        {
            _measureWeightRepository = measureWeightRepository;
            _measureDimensionRepository = measureDimensionRepository;
        }

        public async Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword) => string.IsNullOrEmpty(systemKeyword) ? null
            : await _measureWeightRepository.Table.Where(item => item.SystemKeyword.ToLower() == systemKeyword.ToLower()).FirstOrDefaultAsync();
        public async Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword) => string.IsNullOrEmpty(systemKeyword) ? null
            : await _measureDimensionRepository.Table.Where(item => item.SystemKeyword.ToLower() == systemKeyword.ToLower()).FirstOrDefaultAsync();

        /// <summary>The primary measure has ratio 1; another measure's ratio is its units per primary unit.</summary>
        public Task<decimal> ConvertFromPrimaryMeasureWeightAsync(decimal value, MeasureWeight targetMeasureWeight) => Task.FromResult(value * targetMeasureWeight.Ratio);
        /// <summary>
        /// A zero ratio gives 0 in both conversions here, whereas nopCommerce throws for a zero
        /// ratio.
        /// </summary>
        public Task<decimal> ConvertFromPrimaryMeasureDimensionAsync(decimal value, MeasureDimension targetMeasureDimension) => Task.FromResult(value * targetMeasureDimension.Ratio);
    }
}
namespace Nop.Services.Attributes
{
    using Nop.Services.Catalog;

    public class AttributeService<TAttribute, TAttributeValue> : IAttributeService<TAttribute, TAttributeValue> where TAttribute : BaseEntity where TAttributeValue : BaseEntity
    {
        private readonly IRepository<TAttribute> _attributeRepository;

        public AttributeService(IRepository<TAttribute> attributeRepository)
        {
            _attributeRepository = attributeRepository;
        }

        public async Task<IList<TAttribute>> GetAllAttributesAsync() => await _attributeRepository.Table.OrderBy(item => item.Id).ToListAsync();
    }

    /// <summary>Reads address/checkout attribute XML; the element names are the attribute type's name and +"Value".</summary>
    public class AttributeParser<TAttribute, TAttributeValue> : IAttributeParser<TAttribute, TAttributeValue> where TAttribute : BaseEntity where TAttributeValue : BaseEntity
    {
        public IList<string> ParseValues(string attributesXml, int attributeId) => AttributesXmlReader.ParseValues(attributesXml, typeof(TAttribute).Name, attributeId);
    }

    /// <summary>
    /// "Name: value" per value: the value row's name when the value is the id of one (the stand-in entities
    /// carry no control type), the entered text otherwise.
    /// </summary>
    public class AttributeFormatter<TAttribute, TAttributeValue> : IAttributeFormatter<TAttribute, TAttributeValue> where TAttribute : BaseEntity where TAttributeValue : BaseEntity
    {
        private readonly IRepository<TAttribute> _attributeRepository;
        private readonly IRepository<TAttributeValue> _valueRepository;

        public AttributeFormatter(IRepository<TAttribute> attributeRepository, IRepository<TAttributeValue> valueRepository)
        {
            _attributeRepository = attributeRepository;
            _valueRepository = valueRepository;
        }

        public async Task<string> FormatAttributesAsync(string attributesXml, string separator = "<br />", bool htmlEncode = true)
        {
            var lines = new List<string>();
            foreach (var (attributeId, values) in AttributesXmlReader.Read(attributesXml, typeof(TAttribute).Name))
            {
                if (NameOf(await _attributeRepository.GetByIdAsync(attributeId)) is not { } name)
                    continue;
                foreach (var value in values)
                {
                    var text = int.TryParse(value, out var valueId) && NameOf(await _valueRepository.GetByIdAsync(valueId)) is { } valueName ? valueName : value;
                    lines.Add(htmlEncode ? $"{WebUtility.HtmlEncode(name)}: {WebUtility.HtmlEncode(text)}" : $"{name}: {text}");
                }
            }
            return string.Join(separator, lines);
        }

        private static string NameOf(BaseEntity entity) => entity?.GetType().GetProperty("Name")?.GetValue(entity) as string;
    }
}
namespace Nop.Services.Catalog
{
    public class ManufacturerService : IManufacturerService
    {
        private readonly IRepository<Manufacturer> _manufacturerRepository;
        private readonly IRepository<ProductManufacturer> _productManufacturerRepository;

        public ManufacturerService(IRepository<Manufacturer> manufacturerRepository, IRepository<ProductManufacturer> productManufacturerRepository)
        {
            _manufacturerRepository = manufacturerRepository;
            _productManufacturerRepository = productManufacturerRepository;
        }

        public async Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false)
        {
            var manufacturers = _manufacturerRepository.Table.Where(manufacturer => !manufacturer.Deleted && (showHidden || manufacturer.Published)).Select(manufacturer => manufacturer.Id);
            return await _productManufacturerRepository.Table.Where(mapping => mapping.ProductId == productId && manufacturers.Contains(mapping.ManufacturerId))
                .OrderBy(mapping => mapping.DisplayOrder).ToListAsync();
        }

        public Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId) => _manufacturerRepository.GetByIdAsync(manufacturerId);
    }
}
namespace Nop.Services.Seo
{
    using Nop.Core.Domain.Seo;

    /// <summary>The entity's active slug (language-neutral when none for the language).</summary>
    public class UrlRecordService : IUrlRecordService
    {
        private readonly IRepository<UrlRecord> _urlRecordRepository;

        public UrlRecordService(IRepository<UrlRecord> urlRecordRepository)
        {
            _urlRecordRepository = urlRecordRepository;
        }

        public async Task<string> GetSeNameAsync<T>(T entity, int? languageId = null) where T : BaseEntity
        {
            var entityName = entity.GetType().Name;
            var records = await _urlRecordRepository.Table.Where(record => record.EntityId == entity.Id && record.EntityName == entityName && record.IsActive).ToListAsync();
            // A null languageId counts as language 0 here, whereas nopCommerce uses the current
            // working language.
            return (records.FirstOrDefault(record => record.LanguageId == (languageId ?? 0)) ?? records.FirstOrDefault(record => record.LanguageId == 0))?.Slug ?? string.Empty;
        }
    }
}
