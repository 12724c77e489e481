// Stand-in of nopCommerce's domain model: the entities the catalog service stand-ins store.
using Nop.Core;

namespace Nop.Core.Domain.Catalog
{
    /// <summary>
    /// Adds stock history, manufacturer, product picture, URL slug and tax rate entities as plain
    /// property bags in nopCommerce's namespaces.
    /// </summary>
    public class StockQuantityHistory : BaseEntity
    {
        public int ProductId { get; set; }
        public int? CombinationId { get; set; }
        public int? WarehouseId { get; set; }
        public int QuantityAdjustment { get; set; }
        public int StockQuantity { get; set; }
        public string Message { get; set; }
        public DateTime CreatedOnUtc { get; set; }
    }
    public class Manufacturer : BaseEntity
    {
        public string Name { get; set; }
        public bool Published { get; set; }
        public bool Deleted { get; set; }
    }
    public class ProductManufacturer : BaseEntity
    {
        public int ProductId { get; set; }
        public int ManufacturerId { get; set; }
        public int DisplayOrder { get; set; }
    }
    public class ProductPicture : BaseEntity
    {
        public int ProductId { get; set; }
        public int PictureId { get; set; }
        public int DisplayOrder { get; set; }
    }
}
namespace Nop.Core.Domain.Seo
{
    public class UrlRecord : BaseEntity
    {
        public int EntityId { get; set; }
        public string EntityName { get; set; }
        public string Slug { get; set; }
        public bool IsActive { get; set; }
        public int LanguageId { get; set; }
    }
}
namespace Nop.Core.Domain.Tax
{
    public class TaxRate : BaseEntity
    {
        public int TaxCategoryId { get; set; }
        public decimal Percentage { get; set; }
    }
}
