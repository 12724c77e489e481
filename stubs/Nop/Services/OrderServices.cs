// Stand-in of nopCommerce's order, shipping, customer and directory services (plus generic attributes and stores):
// plain behaviour over the SQLite repositories, only the members the plugin calls.
using System.ComponentModel;
using System.Globalization;
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Core.Domain.Shipping;
using Nop.Core.Domain.Stores;
using Nop.Core.Events;
using Nop.Data;

namespace Nop.Services.Orders
{
    public class OrderService : IOrderService
    {
        private readonly IRepository<Order> _orderRepository;
        private readonly IRepository<OrderItem> _orderItemRepository;
        private readonly IRepository<OrderNote> _orderNoteRepository;
        private readonly IRepository<ShipmentItem> _shipmentItemRepository;
        private readonly IRepository<Product> _productRepository;
        public OrderService(IRepository<Order> orderRepository, IRepository<OrderItem> orderItemRepository, IRepository<OrderNote> orderNoteRepository,
            IRepository<ShipmentItem> shipmentItemRepository, IRepository<Product> productRepository)
        {
            _orderRepository = orderRepository;
            _orderItemRepository = orderItemRepository;
            _orderNoteRepository = orderNoteRepository;
            _shipmentItemRepository = shipmentItemRepository;
            _productRepository = productRepository;
        }

        public Task<Order> GetOrderByIdAsync(int orderId) => _orderRepository.GetByIdAsync(orderId);

        public async Task<IList<Order>> GetOrdersByIdsAsync(int[] orderIds)
        {
            if (orderIds == null || orderIds.Length == 0)
                return new List<Order>();
            var orders = await _orderRepository.Table.Where(order => orderIds.Contains(order.Id)).ToListAsync();
            return orderIds.Select(id => orders.FirstOrDefault(order => order.Id == id)).Where(order => order != null).ToList();
        }

        public async Task<IList<OrderItem>> GetOrderItemsAsync(int orderId) =>
            await _orderItemRepository.Table.Where(item => item.OrderId == orderId).OrderBy(item => item.Id).ToListAsync();
        public Task InsertOrderAsync(Order order) => _orderRepository.InsertAsync(order);
        public Task UpdateOrderAsync(Order order) => _orderRepository.UpdateAsync(order);
        public Task InsertOrderItemAsync(OrderItem orderItem) => _orderItemRepository.InsertAsync(orderItem);
        public Task InsertOrderNoteAsync(OrderNote orderNote) => _orderNoteRepository.InsertAsync(orderNote);

        /// <summary>Whether an item of a ship-enabled product is not yet fully in shipments.</summary>
        public async Task<bool> HasItemsToAddToShipmentAsync(Order order)
        {
            foreach (var orderItem in await GetOrderItemsAsync(order.Id))
            {
                var product = await _productRepository.GetByIdAsync(orderItem.ProductId);
                if (product is { IsShipEnabled: true } && await GetTotalNumberOfItemsCanBeAddedToShipmentAsync(orderItem) > 0)
                    return true;
            }
            return false;
        }

        /// <summary>The item's quantity minus the quantities already in shipments.</summary>
        public async Task<int> GetTotalNumberOfItemsCanBeAddedToShipmentAsync(OrderItem orderItem)
        {
            var inShipments = await _shipmentItemRepository.Table.Where(item => item.OrderItemId == orderItem.Id).Select(item => item.Quantity).ToListAsync();
            return orderItem.Quantity - inShipments.Sum();
        }

        /// <summary>Parses "rate:amount;rate:amount;" (invariant culture).</summary>
        public SortedDictionary<decimal, decimal> ParseTaxRates(Order order, string taxRatesStr)
        {
            var taxRates = new SortedDictionary<decimal, decimal>();
            foreach (var part in (taxRatesStr ?? string.Empty).Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var values = part.Split(':');
                if (values.Length == 2
                    && decimal.TryParse(values[0].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var rate)
                    && decimal.TryParse(values[1].Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out var amount))
                    taxRates.TryAdd(rate, amount);
            }
            return taxRates;
        }
    }

    /// <summary>Order state changes; publishes the events nopCommerce publishes for them.</summary>
    public class OrderProcessingService : IOrderProcessingService
    {
        private readonly IOrderService _orderService;
        private readonly IRepository<Shipment> _shipmentRepository;
        private readonly IRepository<ShipmentItem> _shipmentItemRepository;
        private readonly IRepository<Product> _productRepository;
        private readonly IEventPublisher _eventPublisher;
        public OrderProcessingService(IOrderService orderService, IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository,
            IRepository<Product> productRepository, IEventPublisher eventPublisher)
        {
            _orderService = orderService;
            _shipmentRepository = shipmentRepository;
            _shipmentItemRepository = shipmentItemRepository;
            _productRepository = productRepository;
            _eventPublisher = eventPublisher;
        }

        private Task AddNoteAsync(Order order, string note) =>
            _orderService.InsertOrderNoteAsync(new OrderNote { OrderId = order.Id, Note = note, DisplayToCustomer = false, CreatedOnUtc = DateTime.UtcNow });

        /// <summary>Sets the status, saves the order, adds a note and publishes OrderStatusChangedEvent when it changed.</summary>
        public async Task SetOrderStatusAsync(Order order, OrderStatus status, bool notifyCustomer)
        {
            // Unlike nopCommerce, which returns at once when the status is unchanged, this stub
            // always saves the order and adds the status note, and only the event depends on a
            // change. notifyCustomer is ignored here, while nopCommerce uses it to send customer
            // notifications.
            var previousStatus = order.OrderStatus;
            order.OrderStatus = status;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, $"Order status has been changed to {status}");
            if (previousStatus != status)
                await _eventPublisher.PublishAsync(new OrderStatusChangedEvent(order, previousStatus));
        }

        /// <summary>Pending becomes Processing when paid or shipped; then Complete when paid and delivered (or not shipped at all).</summary>
        private async Task CheckOrderStatusAsync(Order order)
        {
            var paid = order.PaymentStatus == PaymentStatus.Paid;
            if (order.OrderStatus == OrderStatus.Pending
                && (paid || order.ShippingStatus is ShippingStatus.PartiallyShipped or ShippingStatus.Shipped or ShippingStatus.Delivered))
                await SetOrderStatusAsync(order, OrderStatus.Processing, false);

            if (order.OrderStatus is not (OrderStatus.Complete or OrderStatus.Cancelled)
                && paid && order.ShippingStatus is ShippingStatus.Delivered or ShippingStatus.ShippingNotRequired)
                await SetOrderStatusAsync(order, OrderStatus.Complete, false);
        }

        /// <summary>Whether every item of a ship-enabled product is fully in the order's shipments that match the filter.</summary>
        private async Task<bool> AllShippableItemsInAsync(Order order, Func<Shipment, bool> filter)
        {
            var shipmentIds = (await _shipmentRepository.Table.Where(shipment => shipment.OrderId == order.Id).ToListAsync())
                .Where(filter).Select(shipment => shipment.Id).ToList();
            var shipmentItems = await _shipmentItemRepository.Table.Where(item => shipmentIds.Contains(item.ShipmentId)).ToListAsync();
            foreach (var orderItem in await _orderService.GetOrderItemsAsync(order.Id))
            {
                var product = await _productRepository.GetByIdAsync(orderItem.ProductId);
                if (product is { IsShipEnabled: true } && shipmentItems.Where(item => item.OrderItemId == orderItem.Id).Sum(item => item.Quantity) < orderItem.Quantity)
                    return false;
            }
            return true;
        }

        public bool CanCancelOrder(Order order) => order.OrderStatus != OrderStatus.Cancelled;
        /// <summary>
        /// This stub only sets the status. nopCommerce's CancelOrderAsync first throws when
        /// CanCancelOrder is false and also does the cancellation side work, such as returning
        /// stock. Neither happens here.
        /// </summary>
        public Task CancelOrderAsync(Order order, bool notifyCustomer) => SetOrderStatusAsync(order, OrderStatus.Cancelled, notifyCustomer);
        public bool CanMarkOrderAsPaid(Order order) =>
            order.OrderStatus != OrderStatus.Cancelled && order.PaymentStatus is not (PaymentStatus.Paid or PaymentStatus.Refunded or PaymentStatus.Voided);

        public async Task MarkOrderAsPaidAsync(Order order)
        {
            // Unlike nopCommerce, which throws when CanMarkOrderAsPaid is false, this stub checks
            // nothing. An order that is already paid is marked again, and the paid date and the
            // OrderPaidEvent are set and published again.
            order.PaymentStatus = PaymentStatus.Paid;
            order.PaidDateUtc = DateTime.UtcNow;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, "Order has been marked as paid");
            await _eventPublisher.PublishAsync(new OrderPaidEvent(order));
            await CheckOrderStatusAsync(order);
        }

        public async Task ShipAsync(Shipment shipment, bool notifyCustomer)
        {
            // nopCommerce throws for a shipment that is already shipped. This stub has no such
            // check and overwrites ShippedDateUtc. notifyCustomer is ignored, where nopCommerce
            // sends a customer notification.
            shipment.ShippedDateUtc = DateTime.UtcNow;
            await _shipmentRepository.UpdateAsync(shipment);

            var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
            order.ShippingStatus = await AllShippableItemsInAsync(order, item => item.ShippedDateUtc.HasValue) ? ShippingStatus.Shipped : ShippingStatus.PartiallyShipped;
            await _orderService.UpdateOrderAsync(order);
            await AddNoteAsync(order, $"Shipment #{shipment.Id} has been sent");
            await _eventPublisher.PublishAsync(new ShipmentSentEvent(shipment));
            await CheckOrderStatusAsync(order);
        }

        public async Task ReadyForPickupAsync(Shipment shipment, bool notifyCustomer)
        {
            shipment.ReadyForPickupDateUtc = DateTime.UtcNow;
            await _shipmentRepository.UpdateAsync(shipment);
            await AddNoteAsync(await _orderService.GetOrderByIdAsync(shipment.OrderId), $"Shipment #{shipment.Id} is ready for pickup");
        }

        public async Task DeliverAsync(Shipment shipment, bool notifyCustomer)
        {
            // nopCommerce throws when the shipment is not yet shipped or is already delivered.
            // This stub checks neither, so an unshipped shipment can get a delivery date.
            // notifyCustomer is ignored here as well.
            shipment.DeliveryDateUtc = DateTime.UtcNow;
            await _shipmentRepository.UpdateAsync(shipment);

            var order = await _orderService.GetOrderByIdAsync(shipment.OrderId);
            if (await AllShippableItemsInAsync(order, item => item.DeliveryDateUtc.HasValue))
            {
                order.ShippingStatus = ShippingStatus.Delivered;
                await _orderService.UpdateOrderAsync(order);
            }
            await AddNoteAsync(order, $"Shipment #{shipment.Id} has been delivered");
            await _eventPublisher.PublishAsync(new ShipmentDeliveredEvent(shipment));
            await CheckOrderStatusAsync(order);
        }

        /// <summary>
        /// Adds a shipment holding every remaining quantity of the order's ship-enabled items (null when nothing remains),
        /// and publishes ShipmentTrackingNumberSetEvent when it has a tracking number.
        /// </summary>
        public async Task<Shipment> AddShipmentAsync(Order order, string trackingNumber)
        {
            var items = new List<ShipmentItem>();
            decimal totalWeight = 0;
            foreach (var orderItem in await _orderService.GetOrderItemsAsync(order.Id))
            {
                var product = await _productRepository.GetByIdAsync(orderItem.ProductId);
                var quantity = await _orderService.GetTotalNumberOfItemsCanBeAddedToShipmentAsync(orderItem);
                if (product is not { IsShipEnabled: true } || quantity <= 0)
                    continue;
                items.Add(new ShipmentItem { OrderItemId = orderItem.Id, Quantity = quantity, WarehouseId = product.WarehouseId });
                totalWeight += (orderItem.ItemWeight ?? 0) * quantity;
            }
            if (items.Count == 0)
                return null;

            var shipment = new Shipment { OrderId = order.Id, TrackingNumber = trackingNumber, TotalWeight = totalWeight, CreatedOnUtc = DateTime.UtcNow };
            await _shipmentRepository.InsertAsync(shipment);
            foreach (var item in items)
            {
                item.ShipmentId = shipment.Id;
                await _shipmentItemRepository.InsertAsync(item);
            }
            await AddNoteAsync(order, $"Shipment #{shipment.Id} has been added");
            if (!string.IsNullOrWhiteSpace(trackingNumber))
                await _eventPublisher.PublishAsync(new ShipmentTrackingNumberSetEvent(shipment));
            return shipment;
        }
    }

    public class CustomNumberFormatter : ICustomNumberFormatter
    {
        /// <summary>
        /// This stub always gives the plain order id. nopCommerce builds the number from the custom
        /// order number mask in the order settings, which can add date and other tokens around the
        /// id.
        /// </summary>
        public string GenerateOrderCustomNumber(Order order) => order.Id.ToString(CultureInfo.InvariantCulture);
    }
}
namespace Nop.Services.Shipping
{
    public class ShipmentService : IShipmentService
    {
        private readonly IRepository<Shipment> _shipmentRepository;
        private readonly IRepository<ShipmentItem> _shipmentItemRepository;
        public ShipmentService(IRepository<Shipment> shipmentRepository, IRepository<ShipmentItem> shipmentItemRepository)
        {
            _shipmentRepository = shipmentRepository;
            _shipmentItemRepository = shipmentItemRepository;
        }

        public Task<Shipment> GetShipmentByIdAsync(int shipmentId) => _shipmentRepository.GetByIdAsync(shipmentId);

        /// <summary>The order's shipments; the stand-in has no vendors, so vendorId is not a filter.</summary>
        public async Task<IList<Shipment>> GetShipmentsByOrderIdAsync(int orderId, bool? shipped = null, bool? readyForPickup = null, bool? delivered = null, int vendorId = 0)
        {
            var query = _shipmentRepository.Table.Where(shipment => shipment.OrderId == orderId);
            if (shipped.HasValue)
                query = query.Where(shipment => shipment.ShippedDateUtc.HasValue == shipped.Value);
            if (readyForPickup.HasValue)
                query = query.Where(shipment => shipment.ReadyForPickupDateUtc.HasValue == readyForPickup.Value);
            if (delivered.HasValue)
                query = query.Where(shipment => shipment.DeliveryDateUtc.HasValue == delivered.Value);
            return await query.OrderBy(shipment => shipment.Id).ToListAsync();
        }

        public Task InsertShipmentAsync(Shipment shipment) => _shipmentRepository.InsertAsync(shipment);
        public Task UpdateShipmentAsync(Shipment shipment) => _shipmentRepository.UpdateAsync(shipment);
        public Task InsertShipmentItemAsync(ShipmentItem shipmentItem) => _shipmentItemRepository.InsertAsync(shipmentItem);
    }

    /// <summary>The stand-in has no country restrictions of shipping methods.</summary>
    public class ShippingMethodsService : IShippingMethodsService
    {
        private readonly IRepository<ShippingMethod> _shippingMethodRepository;
        public ShippingMethodsService(IRepository<ShippingMethod> shippingMethodRepository)
        {
            _shippingMethodRepository = shippingMethodRepository;
        }

        /// <summary>
        /// This stub orders the methods by Id. nopCommerce orders them by display order first.
        /// </summary>
        public async Task<IList<ShippingMethod>> GetAllShippingMethodsAsync(int? filterByCountryId = null) =>
            await _shippingMethodRepository.Table.OrderBy(method => method.Id).ToListAsync();
    }

    public class WarehouseService : IWarehouseService
    {
        private readonly IRepository<Warehouse> _warehouseRepository;
        public WarehouseService(IRepository<Warehouse> warehouseRepository)
        {
            _warehouseRepository = warehouseRepository;
        }

        public async Task<IList<Warehouse>> GetAllWarehousesAsync(string name = null)
        {
            var query = _warehouseRepository.Table;
            if (!string.IsNullOrEmpty(name))
                query = query.Where(warehouse => warehouse.Name.Contains(name));
            return await query.OrderBy(warehouse => warehouse.Name).ToListAsync();
        }
    }
}
namespace Nop.Services.Customers
{
    public class CustomerService : ICustomerService
    {
        public const string BackgroundTaskSystemName = "BackgroundTask";
        private readonly IRepository<Customer> _customerRepository;
        public CustomerService(IRepository<Customer> customerRepository)
        {
            _customerRepository = customerRepository;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId) => _customerRepository.GetByIdAsync(customerId);

        public async Task<Customer> GetCustomerByEmailAsync(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return null;
            var lowered = email.ToLowerInvariant();
            return await _customerRepository.Table.Where(customer => !customer.Deleted && customer.Email.ToLower() == lowered).OrderBy(customer => customer.Id).FirstOrDefaultAsync();
        }

        public async Task<Customer> GetOrCreateBackgroundTaskUserAsync()
        {
            var customer = await _customerRepository.Table.Where(item => item.SystemName == BackgroundTaskSystemName).OrderBy(item => item.Id).FirstOrDefaultAsync();
            if (customer != null)
                return customer;
            customer = new Customer { CustomerGuid = Guid.NewGuid(), SystemName = BackgroundTaskSystemName, Active = true, CreatedOnUtc = DateTime.UtcNow };
            await _customerRepository.InsertAsync(customer);
            return customer;
        }

        public async Task<Customer> InsertGuestCustomerAsync()
        {
            var customer = new Customer { CustomerGuid = Guid.NewGuid(), Active = true, CreatedOnUtc = DateTime.UtcNow };
            await _customerRepository.InsertAsync(customer);
            return customer;
        }

        /// <summary>The stand-in has no customer roles: a registered customer is an active, not deleted one with an email and no system name.</summary>
        public Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true) =>
            Task.FromResult(customer is { Active: true, Deleted: false } && !string.IsNullOrEmpty(customer.Email) && string.IsNullOrEmpty(customer.SystemName));
    }
}
namespace Nop.Services.Common
{
    public class AddressService : IAddressService
    {
        private readonly IRepository<Address> _addressRepository;
        public AddressService(IRepository<Address> addressRepository)
        {
            _addressRepository = addressRepository;
        }

        public Task<Address> GetAddressByIdAsync(int addressId) => _addressRepository.GetByIdAsync(addressId);
        public Task InsertAddressAsync(Address address) => _addressRepository.InsertAsync(address);
    }

    /// <summary>Attributes keyed by the entity's type name, its id, the key and the store.</summary>
    public class GenericAttributeService : IGenericAttributeService
    {
        private readonly IRepository<GenericAttribute> _genericAttributeRepository;
        public GenericAttributeService(IRepository<GenericAttribute> genericAttributeRepository)
        {
            _genericAttributeRepository = genericAttributeRepository;
        }

        private Task<GenericAttribute> FindAsync(BaseEntity entity, string key, int storeId)
        {
            var keyGroup = entity.GetType().Name;
            return _genericAttributeRepository.Table
                .Where(attribute => attribute.EntityId == entity.Id && attribute.KeyGroup == keyGroup && attribute.Key == key && attribute.StoreId == storeId)
                .OrderBy(attribute => attribute.Id).FirstOrDefaultAsync();
        }

        public async Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            var attribute = await FindAsync(entity, key, storeId);
            if (attribute == null || string.IsNullOrEmpty(attribute.Value))
                return defaultValue;
            return (TPropType)TypeDescriptor.GetConverter(typeof(TPropType)).ConvertFromInvariantString(attribute.Value);
        }

        public async Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            var text = value == null ? null : TypeDescriptor.GetConverter(typeof(TPropType)).ConvertToInvariantString(value);
            var attribute = await FindAsync(entity, key, storeId);
            if (string.IsNullOrEmpty(text))
            {
                if (attribute != null)
                    await _genericAttributeRepository.DeleteAsync(attribute);
                return;
            }
            if (attribute == null)
            {
                await _genericAttributeRepository.InsertAsync(new GenericAttribute
                {
                    EntityId = entity.Id,
                    KeyGroup = entity.GetType().Name,
                    Key = key,
                    Value = text,
                    StoreId = storeId,
                    CreatedOrUpdatedDateUTC = DateTime.UtcNow
                });
                return;
            }
            attribute.Value = text;
            attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
            await _genericAttributeRepository.UpdateAsync(attribute);
        }
    }
}
namespace Nop.Services.Directory
{
    public class CountryService : ICountryService
    {
        private readonly IRepository<Country> _countryRepository;
        public CountryService(IRepository<Country> countryRepository)
        {
            _countryRepository = countryRepository;
        }

        public Task<Country> GetCountryByIdAsync(int countryId) => _countryRepository.GetByIdAsync(countryId);

        public async Task<Country> GetCountryByTwoLetterIsoCodeAsync(string twoLetterIsoCode)
        {
            if (string.IsNullOrWhiteSpace(twoLetterIsoCode))
                return null;
            var code = twoLetterIsoCode.Trim().ToLowerInvariant();
            return await _countryRepository.Table.Where(country => country.TwoLetterIsoCode.ToLower() == code).OrderBy(country => country.Id).FirstOrDefaultAsync();
        }
    }

    public class StateProvinceService : IStateProvinceService
    {
        private readonly IRepository<StateProvince> _stateProvinceRepository;
        public StateProvinceService(IRepository<StateProvince> stateProvinceRepository)
        {
            _stateProvinceRepository = stateProvinceRepository;
        }

        public Task<StateProvince> GetStateProvinceByIdAsync(int stateProvinceId) => _stateProvinceRepository.GetByIdAsync(stateProvinceId);

        public async Task<StateProvince> GetStateProvinceByAbbreviationAsync(string abbreviation, int? countryId = null)
        {
            if (string.IsNullOrWhiteSpace(abbreviation))
                return null;
            var code = abbreviation.Trim().ToLowerInvariant();
            var query = _stateProvinceRepository.Table.Where(state => state.Abbreviation.ToLower() == code);
            if (countryId.HasValue)
                query = query.Where(state => state.CountryId == countryId.Value);
            return await query.OrderBy(state => state.Id).FirstOrDefaultAsync();
        }
    }

    public class CurrencyService : ICurrencyService
    {
        private readonly IRepository<Currency> _currencyRepository;
        public CurrencyService(IRepository<Currency> currencyRepository)
        {
            _currencyRepository = currencyRepository;
        }

        public Task<Currency> GetCurrencyByIdAsync(int currencyId) => _currencyRepository.GetByIdAsync(currencyId);

        public async Task<Currency> GetCurrencyByCodeAsync(string currencyCode)
        {
            if (string.IsNullOrWhiteSpace(currencyCode))
                return null;
            var code = currencyCode.Trim().ToLowerInvariant();
            return await _currencyRepository.Table.Where(currency => currency.CurrencyCode.ToLower() == code).OrderBy(currency => currency.Id).FirstOrDefaultAsync();
        }
    }
}
namespace Nop.Services.Stores
{
    public class StoreService : IStoreService
    {
        private readonly IRepository<Store> _storeRepository;
        public StoreService(IRepository<Store> storeRepository)
        {
            _storeRepository = storeRepository;
        }

        public async Task<IList<Store>> GetAllStoresAsync() => await _storeRepository.Table.OrderBy(store => store.Id).ToListAsync();
        public Task<Store> GetStoreByIdAsync(int storeId) => _storeRepository.GetByIdAsync(storeId);
    }

    /// <summary>The stand-in has no store limitations: every entity is available in every store.</summary>
    public class StoreMappingService : IStoreMappingService
    {
        public Task<IQueryable<TEntity>> ApplyStoreMapping<TEntity>(IQueryable<TEntity> query, int storeId) where TEntity : BaseEntity => Task.FromResult(query);
        public Task<bool> AuthorizeAsync<TEntity>(TEntity entity, int storeId) where TEntity : BaseEntity => Task.FromResult(true);
    }
}
