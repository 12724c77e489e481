/*
 * Drains one store's outbound push queue, and resolves an order's BaseLinker ID, adding the order
 * to BaseLinker when it is missing. ProcessStoreQueueAsync takes one batch of due items and skips
 * the actions that the settings switch off. It runs the other items through ProcessJobAsync and
 * sorts each failure into a rate-limit pause, a final failure or a timed retry, saving and logging
 * every item before the next. The run result is a shared tally: each item adds one to Processed
 * and one to exactly one of Skipped, Succeeded or Failed. CreateOrderWithBaseLinkerOrderIdAsync
 * tries the link, then a getOrders lookup, and only then addOrder, and stores the ID it finds on
 * the link.
 */
using System.Diagnostics;
using MelveVo.Plugin.Misc.BaseLinker.Api;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;
using Newtonsoft.Json;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

public partial class BaseLinkerApiService
{
    /// <summary>
    /// Processes the due queue items of one store.
    /// </summary>
    /// <param name="store">Store.</param>
    /// <param name="settings">Settings of the store.</param>
    /// <param name="result">Run result to add to.</param>
    private async Task ProcessStoreQueueAsync(Store store, BaseLinkerSettings settings, BaseLinkerRunResult result)
    {
        // Only due items are fetched, at most QueueBatchSize of them; items left over by the size
        // cap or by a break wait for a later run.
        foreach (var item in await _recordService.GetDueQueueItemsAsync(store.Id, BaseLinkerDefaults.QueueBatchSize))
        {
            // Started before the switch check, so the logged duration covers ProcessJobAsync as
            // well as the skip path.
            var stopwatch = Stopwatch.StartNew();
            // Any action other than a status or payment push is governed by PushShipments.
            var pushEnabled = item.Action switch
            {
                QueueAction.StatusPush => settings.PushOrderStatus,
                QueueAction.PaymentPush => settings.PushPayment,
                _ => settings.PushShipments
            };
            // payload stays null on skips and failures, so only a successful job logs details.
            string message, payload = null;
            var level = BaseLinkerLogLevel.Success;
            var stopBatch = false;
            result.Processed++;

            if (!pushEnabled)
            {
                // A switched-off action is closed as Skipped with a timestamp; its Attempts and
                // LastError are left as they were.
                item.Status = QueueStatus.Skipped;
                item.ProcessedOnUtc = DateTime.UtcNow;
                message = $"{item.Action} is switched off; the request was skipped.";
                level = BaseLinkerLogLevel.Warning;
                result.Skipped++;
            }
            else
            {
                // Success clears the error of any earlier attempt, but Attempts is not reset.
                try
                {
                    (message, payload) = await ProcessJobAsync(item, settings);
                    item.Status = QueueStatus.Done;
                    item.ProcessedOnUtc = DateTime.UtcNow;
                    item.LastError = null;
                    result.Succeeded++;
                }
                catch (Exception exception)
                {
                    message = exception.Message;
                    // The stored error is cut to 400 characters, while the log message and the
                    // run's Errors keep the full text.
                    item.LastError = CommonHelper.EnsureMaximumLength(exception.Message, 400);
                    result.Failed++;
                    result.Errors.Add($"Order {item.OrderId}, {item.Action}: {exception.Message}");

                    // A rate-limit error neither counts an attempt nor changes the status; the
                    // item only gets a later NextAttemptOnUtc, from the block end the API reported
                    // or, when that is absent, now plus RateLimitPause.
                    if (exception is BaseLinkerApiException { IsRateLimit: true } rateLimit)
                    {
                        // The token is blocked: the rest of the batch waits for the block to end.
                        item.NextAttemptOnUtc = rateLimit.BlockedUntilUtc ?? DateTime.UtcNow.Add(BaseLinkerDefaults.RateLimitPause);
                        level = BaseLinkerLogLevel.Warning;
                        stopBatch = true;
                    }
                    else if (exception is QueueProcessingException || ++item.Attempts >= settings.MaxPushAttempts)
                    {
                        item.Status = QueueStatus.Failed;
                        item.ProcessedOnUtc = DateTime.UtcNow;
                        level = BaseLinkerLogLevel.Error;
                    }
                    else
                    {
                        var delays = BaseLinkerDefaults.RetryDelaysMinutes;
                        // Attempts is at least 1 here, so the index is Attempts minus 1, capped at
                        // the last delay: with three delays, attempts 1, 2 and 3 use the first,
                        // second and third, and every later attempt reuses the third.
                        item.NextAttemptOnUtc = DateTime.UtcNow.AddMinutes(delays[Math.Min(item.Attempts, delays.Length) - 1]);
                        message += $" Attempt {item.Attempts} of {settings.MaxPushAttempts}, next on {item.NextAttemptOnUtc:u}.";
                        level = BaseLinkerLogLevel.Warning;
                    }
                }
            }

            // The item is saved before logging, so its new state is kept even if the log write
            // throws.
            await _recordService.UpdateQueueItemAsync(item);
            await _logService.LogAsync(settings, store.Id, BaseLinkerLogType.ApiPush, level, item.Action.ToString(), message, payload,
                orderId: item.OrderId, durationMs: (int)stopwatch.ElapsedMilliseconds);

            // The break comes only after the rate-limited item is saved and logged; the items
            // after it in the batch are left unchanged.
            if (stopBatch)
                break;
        }
    }

    /// <summary>
    /// Gets the BaseLinker order ID of an order, adding the order to BaseLinker when it is not there yet.
    /// </summary>
    /// <param name="settings">Settings of the order's store.</param>
    /// <param name="order">Order.</param>
    /// <param name="link">Synchronization link of the order, or null.</param>
    /// <returns>BaseLinker order ID.</returns>
    private async Task<long> CreateOrderWithBaseLinkerOrderIdAsync(BaseLinkerSettings settings, Order order, BaseLinkerOrderLink link)
    {
        // A null link or a stored ID that is not positive falls through to the lookup.
        if (link?.BaseLinkerOrderId > 0)
            return link.BaseLinkerOrderId;

        // Searches the shop source for an order carrying this shop order ID, unconfirmed orders
        // included, so an order that an earlier call added but whose ID was never stored is reused
        // instead of added again.
        var found = await _apiClient.CallAsync<GetOrdersResponse>(settings.ApiToken, BaseLinkerApiMethods.GetOrders, new GetOrdersRequest
        {
            GetUnconfirmedOrders = true,
            FilterOrderSource = "shop",
            FilterOrderSourceId = settings.ShopSourceId,
            FilterShopOrderId = order.Id
        }, true);
        // A null response, a null list or no match all give 0.
        var baseLinkerOrderId = found?.Orders?.FirstOrDefault()?.OrderId ?? 0;

        if (baseLinkerOrderId <= 0)
        {
            // The order is prepared with the store it belongs to, loaded by order.StoreId,
            // together with the settings passed in.
            var data = await _orderExportService.PrepareOrderAsync(order, await _storeService.GetStoreByIdAsync(order.StoreId), settings);
            // Payment and delivery method names are cut to 30 characters, and each product's
            // attributes become one string of Name: Value pairs cut to 350, e.g. Color: Red, Size:
            // M; a product without attributes gets an empty string.
            var request = new AddOrderRequest
            {
                OrderStatusId = GetMappedStatusId(settings, order.OrderStatus),
                CustomSourceId = settings.ShopSourceId,
                ShopOrderId = order.Id,
                DateAdd = data.DateAdd,
                Currency = data.Currency,
                PaymentMethod = CommonHelper.EnsureMaximumLength(data.PaymentMethod, 30),
                PaymentMethodCod = data.PaymentMethodCod == 1,
                Paid = data.Paid == 1,
                UserComments = data.UserComments,
                AdminComments = data.AdminComments,
                Email = data.Email,
                Phone = data.Phone,
                DeliveryMethod = CommonHelper.EnsureMaximumLength(data.DeliveryMethod, 30),
                DeliveryPrice = data.DeliveryPrice,
                DeliveryFullName = data.DeliveryFullName,
                DeliveryCompany = data.DeliveryCompany,
                DeliveryAddress = data.DeliveryAddress,
                DeliveryPostcode = data.DeliveryPostcode,
                DeliveryCity = data.DeliveryCity,
                DeliveryState = data.DeliveryStateCode,
                DeliveryCountryCode = data.DeliveryCountryCode,
                DeliveryPointId = data.DeliveryPointId,
                DeliveryPointName = data.DeliveryPointName,
                DeliveryPointAddress = data.DeliveryPointAddress,
                DeliveryPointPostcode = data.DeliveryPointPostcode,
                DeliveryPointCity = data.DeliveryPointCity,
                InvoiceFullName = data.InvoiceFullName,
                InvoiceCompany = data.InvoiceCompany,
                InvoiceNip = data.InvoiceNip,
                InvoiceAddress = data.InvoiceAddress,
                InvoicePostcode = data.InvoicePostcode,
                InvoiceCity = data.InvoiceCity,
                InvoiceCountryCode = data.InvoiceCountryCode,
                Products = data.Products?.Select(product => new AddOrderProduct
                {
                    ProductId = product.Id,
                    VariantId = product.VariantId,
                    Name = product.Name,
                    Sku = product.Sku,
                    Ean = product.Ean,
                    Location = product.Location,
                    Attributes = CommonHelper.EnsureMaximumLength(string.Join(", ", product.Attributes?.Select(attribute => $"{attribute.Name}: {attribute.Value}") ?? []), 350),
                    PriceBrutto = product.Price,
                    TaxRate = product.Tax,
                    Quantity = product.Quantity,
                    Weight = product.Weight
                }).ToList()
            };

            // A missing response gives 0; the request is logged as indented JSON, which LogAsync
            // redacts and truncates before storing it.
            baseLinkerOrderId = (await _apiClient.CallAsync<AddOrderResponse>(settings.ApiToken, BaseLinkerApiMethods.AddOrder, request))?.OrderId ?? 0;
            await _logService.LogAsync(settings, order.StoreId, BaseLinkerLogType.ApiPush, BaseLinkerLogLevel.Success, BaseLinkerApiMethods.AddOrder,
                $"Order {order.Id} was added to BaseLinker as order {baseLinkerOrderId}", JsonConvert.SerializeObject(request, Formatting.Indented), orderId: order.Id);
        }

        // When neither path yields an ID, the method returns 0 and stores nothing.
        if (baseLinkerOrderId <= 0)
            return 0;

        try
        {
            // When no link was passed, one is fetched or created for the order as an export before
            // the ID is set.
            link ??= await _recordService.GetOrCreateLinkAsync(order.Id, order.StoreId, OrderLinkDirection.Exported);
            link.BaseLinkerOrderId = baseLinkerOrderId;
            await _recordService.UpdateLinkAsync(link);
        }
        catch (Exception exception)
        {
            // A failure to save the link does not fail the call: a note is written and the ID is
            // still returned, and a later call finds the order again through the getOrders lookup.
            await AddApiLogLostNoteAsync(order.Id, $"BaseLinker order ID {baseLinkerOrderId} could not be stored with the order: {exception.Message}");
        }

        return baseLinkerOrderId;
    }
}
