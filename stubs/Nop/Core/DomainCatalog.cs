// Stand-in of nopCommerce's domain model: the entities the catalog service stand-ins store.
using Nop.Core;

namespace Nop.Core.Domain.Catalog
{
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
}
namespace Nop.Core.Domain.Tax
{
    public class TaxRate : BaseEntity
    {
        public int TaxCategoryId { get; set; }
        public decimal Percentage { get; set; }
    }
}
