// Stand-in of nopCommerce's service interfaces (Nop.Services.*): only the members the plugin calls.
using System.Linq.Expressions;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Configuration;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Media;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.ScheduleTasks;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Services.Plugins;

namespace Nop.Services.Configuration
{
    public interface ISettingService
    {
        Task<T> LoadSettingAsync<T>(int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T>(T settings, int storeId = 0) where T : ISettings, new();
        Task SaveSettingAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task SaveSettingOverridablePerStoreAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, bool overrideForStore, int storeId = 0, bool clearCache = true) where T : ISettings, new();
        Task<bool> SettingExistsAsync<T, TPropType>(T settings, Expression<Func<T, TPropType>> keySelector, int storeId = 0) where T : ISettings, new();
        Task DeleteSettingAsync<T>() where T : ISettings, new();
        Task ClearCacheAsync();
    }
    public static class NopSettingsDefaults
    {
        public static CacheKey SettingsAllAsDictionaryCacheKey => new("Nop.setting.all.dictionary.");
    }
}
namespace Nop.Services.Localization
{
    public interface ILocalizationService
    {
        Task<string> GetResourceAsync(string resourceKey);
        Task<string> GetResourceAsync(string resourceKey, int languageId);
        Task<TPropType> GetLocalizedAsync<TEntity, TPropType>(TEntity entity, Expression<Func<TEntity, TPropType>> keySelector, int? languageId = null) where TEntity : BaseEntity;
        Task<string> GetLocalizedEnumAsync<TEnum>(TEnum enumValue, int? languageId = null) where TEnum : struct;
        Task<string> GetLocalizedFriendlyNameAsync<TPlugin>(TPlugin plugin, int languageId) where TPlugin : IPlugin;
        Task AddOrUpdateLocaleResourceAsync(IDictionary<string, string> resources, int? languageId = null);
        Task DeleteLocaleResourcesAsync(string resourceNamePrefix, int? languageId = null);
    }
    public interface ILanguageService
    {
        Task<IList<Language>> GetAllLanguagesAsync(bool showHidden = false, int storeId = 0);
    }
}
namespace Nop.Services.Stores
{
    public interface IStoreService
    {
        Task<IList<Store>> GetAllStoresAsync();
        Task<Store> GetStoreByIdAsync(int storeId);
    }
    public interface IStoreMappingService
    {
        Task<IQueryable<TEntity>> ApplyStoreMapping<TEntity>(IQueryable<TEntity> query, int storeId) where TEntity : BaseEntity;
        Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity;
    }
}
namespace Nop.Services.Orders
{
    public interface IOrderService
    {
        Task<Order> GetOrderByIdAsync(int orderId);
        Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds);
        Task<IList<OrderItem>> GetOrderItemsAsync(int orderId);
        Task InsertOrderAsync(Order order);
        Task UpdateOrderAsync(Order order);
        Task InsertOrderItemAsync(OrderItem orderItem);
        Task InsertOrderNoteAsync(OrderNote orderNote);
        Task<bool> HasItemsToAddToShipmentAsync(Order order);
        Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem);
        SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr);
    }
    public interface IOrderProcessingService
    {
        bool CanCancelOrder(Order order);
        Task CancelOrderAsync(Order order, bool notifyCustomer);
        bool CanMarkOrderAsPaid(Order order);
        Task MarkOrderAsPaidAsync(Order order);
        Task ShipAsync(Shipment shipment, bool notifyCustomer);
        Task ReadyForPickupAsync(Shipment shipment, bool notifyCustomer);
        Task DeliverAsync(Shipment shipment, bool notifyCustomer);
    }
    public interface ICustomNumberFormatter
    {
        string GenerateOrderCustomNumber(Order order);
    }
}
namespace Nop.Services.Logging
{
    public interface ILogger
    {
        Task WarningAsync(string message, Exception exception = null, Customer customer = null);
        Task ErrorAsync(string message, Exception exception = null, Customer customer = null);
    }
}
namespace Nop.Services.Common
{
    public interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }
    public interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
        Task InsertAddressAsync(Address address);
    }
    public interface IMiscPlugin : IPlugin { }
}
namespace Nop.Services.Shipping
{
    public interface IShipmentService
    {
        Task<Shipment> GetShipmentByIdAsync(int shipmentId);
        Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null, bool? readyForPickup = null, bool? delivered = null, int vendorId = 0);
        Task InsertShipmentAsync(Shipment shipment);
        Task UpdateShipmentAsync(Shipment shipment);
        Task InsertShipmentItemAsync(ShipmentItem shipmentItem);
    }
    public interface IShippingMethodsService
    {
        Task<IList<ShippingMethod>> GetAllShippingMethodsAsync(int? filterByCountryId = null);
    }
    public interface IWarehouseService
    {
        Task<IList<Warehouse>> GetAllWarehousesAsync(string name = null);
    }
}
namespace Nop.Services.Security
{
    public interface IPermissionService
    {
        Task<bool> AuthorizeAsync(string permissionSystemName);
    }
    /// <summary>Stand-in: the system names of the standard permissions the plugin checks.</summary>
    public static class StandardPermission
    {
        public static class Configuration
        {
            public const string MANAGE_SETTINGS = "Configuration.ManageSettings";
        }
        public static class Orders
        {
            public const string ORDERS_VIEW = "Orders.OrdersView";
            public const string ORDERS_CREATE_EDIT_DELETE = "Orders.OrdersCreateEditDelete";
            public const string ORDERS_EDIT = ORDERS_CREATE_EDIT_DELETE;
            public const string ORDERS_DISPLAY_PRICES = "Orders.OrdersDisplayPrices";
        }
    }
}
namespace Nop.Services.Helpers
{
    public interface IDateTimeHelper
    {
        Task<DateTime> ConvertToUserTimeAsync(DateTime dt, DateTimeKind sourceDateTimeKind);
        DateTime ConvertToUtcTime(DateTime dt, TimeZoneInfo sourceTimeZone);
        Task<TimeZoneInfo> GetCurrentTimeZoneAsync();
    }
    public interface IWebHelper
    {
        string GetCurrentIpAddress();
        string GetStoreLocation(bool? useSsl = null);
    }
}
namespace Nop.Services.Catalog
{
    public interface IProductService
    {
        Task<Product> GetProductByIdAsync(int productId);
        Task<Product> GetProductBySkuAsync(string sku);
        Task UpdateProductAsync(Product product);
        Task AdjustInventoryAsync(Product product, int quantityToChange, string attributesXml = "", string message = "");
        Task AddStockQuantityHistoryEntryAsync(Product product, int quantityAdjustment, int stockQuantity, int warehouseId = 0, string message = "", int? combinationId = null);
        Task<IList<ProductWarehouseInventory>> GetAllProductWarehouseInventoryRecordsAsync(int productId);
        Task UpdateProductWarehouseInventoryAsync(ProductWarehouseInventory pwi);
        Task<string> FormatSkuAsync(Product product, string attributesXml = null);
        Task<string> FormatGtinAsync(Product product, string attributesXml = null);
    }
    public interface IProductAttributeService
    {
        Task<ProductAttribute> GetProductAttributeByIdAsync(int productAttributeId);
        Task<ProductAttributeCombination> GetProductAttributeCombinationByIdAsync(int productAttributeCombinationId);
        Task<ProductAttributeCombination> GetProductAttributeCombinationBySkuAsync(string sku);
        Task UpdateProductAttributeCombinationAsync(ProductAttributeCombination combination);
        Task<IList<ProductAttributeCombinationPicture>> GetProductAttributeCombinationPicturesAsync(int productAttributeCombinationId);
    }
    public interface IProductAttributeFormatter
    {
        Task<string> FormatAttributesAsync(Product product, string attributesXml, Customer customer, Store store, string separator = "<br />", bool htmlEncode = true, bool renderPrices = true, bool renderProductAttributes = true, bool renderGiftCardAttributes = true, bool allowHyperlinks = true);
    }
    public interface IProductAttributeParser
    {
        Task<IList<ProductAttributeMapping>> ParseProductAttributeMappingsAsync(string attributesXml);
        Task<IList<ProductAttributeValue>> ParseProductAttributeValuesAsync(string attributesXml, int productAttributeMappingId = 0);
        IList<string> ParseValues(string attributesXml, int productAttributeMappingId);
        Task<ProductAttributeCombination> FindProductAttributeCombinationAsync(Product product, string attributesXml);
    }
    public interface ICategoryService
    {
        Task<IList<Category>> GetAllCategoriesAsync(int storeId = 0, bool showHidden = false);
        Task<string> GetFormattedBreadCrumbAsync(Category category, IList<Category> allCategories = null, string separator = ">>", int languageId = 0);
    }
    public interface IManufacturerService
    {
        Task<IList<ProductManufacturer>> GetProductManufacturersByProductIdAsync(int productId, bool showHidden = false);
        Task<Manufacturer> GetManufacturerByIdAsync(int manufacturerId);
    }
    public interface ISpecificationAttributeService
    {
        Task<IList<ProductSpecificationAttribute>> GetProductSpecificationAttributesAsync(int productId = 0, int specificationAttributeOptionId = 0);
        Task<SpecificationAttribute> GetSpecificationAttributeByIdAsync(int specificationAttributeId);
        Task<SpecificationAttributeOption> GetSpecificationAttributeOptionByIdAsync(int specificationAttributeOption);
    }
    public interface IPriceCalculationService
    {
        Task<(decimal priceWithoutDiscounts, decimal finalPrice, decimal appliedDiscountAmount)> GetFinalPriceAsync(Product product, Customer customer, Store store, bool includeDiscounts = true);
    }
}
namespace Nop.Services.Payments
{
    /// <summary>
    /// Empty in this stub, unlike nopCommerce's IPaymentMethod, which declares the
    /// payment-processing members such as ProcessPaymentAsync; here it only marks a type as a
    /// payment plugin.
    /// </summary>
    public interface IPaymentMethod : IPlugin { }
    public interface IPaymentPluginManager
    {
        Task<IList<IPaymentMethod>> LoadAllPluginsAsync();
        Task<IPaymentMethod> LoadPluginBySystemNameAsync(string systemName);
    }
}
namespace Nop.Services.Messages
{
    public interface INotificationService
    {
        void SuccessNotification(string message, bool encode = true);
        void WarningNotification(string message, bool encode = true);
        void ErrorNotification(string message, bool encode = true);
        Task ErrorNotificationAsync(Exception exception);
    }
}
namespace Nop.Services.Directory
{
    public interface ICurrencyService
    {
        Task<Currency> GetCurrencyByIdAsync(int currencyId);
        Task<Currency> GetCurrencyByCodeAsync(string currencyCode);
    }
    public interface ICountryService
    {
        Task<Country> GetCountryByIdAsync(int countryId);
        Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode);
    }
    public interface IStateProvinceService
    {
        Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId);
        Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null);
    }
    public interface IMeasureService
    {
        Task<MeasureWeight> GetMeasureWeightBySystemKeywordAsync(string systemKeyword);
        Task<MeasureDimension> GetMeasureDimensionBySystemKeywordAsync(string systemKeyword);
        Task<decimal> ConvertFromPrimaryMeasureWeightAsync(decimal value, MeasureWeight targetMeasureWeight);
        Task<decimal> ConvertFromPrimaryMeasureDimensionAsync(decimal value, MeasureDimension targetMeasureDimension);
    }
}
namespace Nop.Services.Tax
{
    public interface ITaxService
    {
        Task<(decimal price, decimal taxRate)> GetProductPriceAsync(Product product, int taxCategoryId, decimal price, bool includingTax, Customer customer, bool priceIncludesTax);
    }
}
namespace Nop.Services.ScheduleTasks
{
    public interface IScheduleTask
    {
        Task ExecuteAsync();
    }
    public interface IScheduleTaskService
    {
        Task<ScheduleTask> GetTaskByTypeAsync(string type);
        Task InsertTaskAsync(ScheduleTask task);
        Task DeleteTaskAsync(ScheduleTask task);
    }
}
namespace Nop.Services.Plugins
{
    public interface IPlugin
    {
        PluginDescriptor PluginDescriptor { get; set; }
        string GetConfigurationPageUrl();
        Task InstallAsync();
        Task UninstallAsync();
        Task UpdateAsync(string currentVersion, string targetVersion);
    }
    public abstract class BasePlugin : IPlugin
    {
        public virtual PluginDescriptor PluginDescriptor { get; set; }
        public virtual string GetConfigurationPageUrl() => null;
        public virtual Task InstallAsync() => Task.CompletedTask;
        public virtual Task UninstallAsync() => Task.CompletedTask;
        public virtual Task UpdateAsync(string currentVersion, string targetVersion) => Task.CompletedTask;
    }
    /// <summary>Stand-in of the plugin descriptor: the fields of plugin.json the host reads.</summary>
    public class PluginDescriptor
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }
        public string Version { get; set; }
        public bool Installed { get; set; }
        public Type PluginType { get; set; }
    }
    public interface IPluginService
    {
        Task<PluginDescriptor> GetPluginDescriptorBySystemNameAsync<TPlugin>(string systemName, LoadPluginsMode loadMode = LoadPluginsMode.InstalledOnly) where TPlugin : class, IPlugin;
    }
    public enum LoadPluginsMode { All = 0, InstalledOnly = 10, NotInstalledOnly = 20 }
}
namespace Nop.Services.Events
{
    public interface IConsumer<T>
    {
        Task HandleEventAsync(T eventMessage);
    }
    public class SystemWarningCreatedEvent
    {
        public IList<Nop.Web.Areas.Admin.Models.Common.SystemWarningModel> SystemWarnings { get; } = new List<Nop.Web.Areas.Admin.Models.Common.SystemWarningModel>();
    }
}
namespace Nop.Services.Customers
{
    public interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<Customer> GetCustomerByEmailAsync(string email);
        Task<Customer> GetOrCreateBackgroundTaskUserAsync();
        Task<Customer> InsertGuestCustomerAsync();
        Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true);
    }
}
namespace Nop.Services.Seo
{
    public interface IUrlRecordService
    {
        Task<string> GetSeNameAsync<T>(T entity, int? languageId = null) where T : BaseEntity;
    }
}
namespace Nop.Services.Media
{
    public interface IPictureService
    {
        Task<Picture> GetPictureByIdAsync(int pictureId);
        Task<IList<Picture>> GetPicturesByProductIdAsync(int productId);
        Task<(string Url, Picture Picture)> GetPictureUrlAsync(Picture picture, int targetSize = 0, bool showDefaultPicture = true, string storeLocation = null);
    }
}
namespace Nop.Services.Discounts { public interface IDiscountService { } }
namespace Nop.Services.Cms
{
    public interface IWidgetPlugin : IPlugin
    {
        Task<IList<string>> GetWidgetZonesAsync();
        Type GetWidgetViewComponent(string widgetZone);
        bool HideInWidgetList { get; }
    }
}
namespace Nop.Services.Attributes
{
    public interface IAttributeService<TAttribute, TAttributeValue> where TAttribute : BaseEntity where TAttributeValue : BaseEntity
    {
        Task<IList<TAttribute>> GetAllAttributesAsync();
    }
    public interface IAttributeParser<TAttribute, TAttributeValue> where TAttribute : BaseEntity where TAttributeValue : BaseEntity
    {
        IList<string> ParseValues(string attributesXml, int attributeId);
    }
    public interface IAttributeFormatter<TAttribute, TAttributeValue> where TAttribute : BaseEntity where TAttributeValue : BaseEntity
    {
        Task<string> FormatAttributesAsync(string attributesXml, string separator = "<br />", bool htmlEncode = true);
    }
}
