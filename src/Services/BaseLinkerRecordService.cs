/*
 * Stores and looks up the BaseLinker plugin's records through nopCommerce repositories: order
 * links, queue items and method records. Order links tie a store order to its BaseLinker side and
 * a direction. GetOrCreateLinkAsync re-reads the order after a failed insert, and
 * RecordExportsAsync builds on it to stamp export times and counts. Queue items are added as
 * pending and due at once, unless the newest pending item for the same order, action and shipment
 * has the same payload; they are later read back oldest first once due. Method ids are resolved
 * through a cached per-kind dictionary, and the cache is cleared by prefix after a new method is
 * stored.
 */
using MelveVo.Plugin.Misc.BaseLinker;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using MelveVo.Plugin.Misc.BaseLinker.Infrastructure.Cache;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Orders;
using Nop.Services.Catalog;
using Nop.Services.Directory;
using Nop.Data;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Shipping;
using Nop.Services.Tax;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.BaseLinker.Services
{
    /// <summary>
    /// Implements <see cref="IBaseLinkerRecordService"/> using the nopCommerce repositories and the static cache.
    /// </summary>
    public class BaseLinkerRecordService : IBaseLinkerRecordService
    {
        private readonly IRepository<BaseLinkerQueueItem> _queueRepository;
        private readonly IRepository<BaseLinkerOrderLink> _linkRepository;
        private readonly IRepository<BaseLinkerMethod> _methodRepository;
        /// <summary>
        /// Holds the per-kind method lookups built by LoadMethodLookupAsync;
        /// GetOrCreateMethodIdAsync clears it by prefix.
        /// </summary>
        private readonly IStaticCacheManager _cacheManager;

        public BaseLinkerRecordService(
            IRepository<BaseLinkerMethod> methodRepository,
            IRepository<BaseLinkerOrderLink> linkRepository,
            IRepository<BaseLinkerQueueItem> queueRepository,
            IStaticCacheManager staticCacheManager)
        {
            _methodRepository = methodRepository;
            _linkRepository   = linkRepository;
            _queueRepository  = queueRepository;
            _cacheManager     = staticCacheManager;
        }
        /// <summary>
        /// Null becomes empty, then the key is trimmed, lowercased with the invariant culture and
        /// cut to 200 characters, so " DHL " and "dhl" give the same key "dhl"; an all-whitespace
        /// key ends up empty.
        /// </summary>
        private static string NormalizeKey(string key) =>
            CommonHelper.EnsureMaximumLength((key ?? string.Empty).Trim().ToLowerInvariant(), 200);

        /// <summary>
        /// Loads all method records of one kind, keyed by their normalized technical key.
        /// </summary>
        private async Task<Dictionary<string, int>> LoadMethodLookupAsync(MethodKind kind) =>
            await _cacheManager.GetAsync(_cacheManager.PrepareKeyForDefaultCache(BaseLinkerCacheKeys.MethodsCacheKey, (int)kind), async () =>
                (await _methodRepository.Table.Where(method => method.KindId == (int)kind).ToListAsync())
                    .GroupBy(method => method.MethodKey ?? string.Empty, StringComparer.Ordinal)
                    .ToDictionary(group => group.Key, group => group.Min(method => method.Id), StringComparer.Ordinal));

        /// <summary>
        /// Splits the joined tracking number list into its individual numbers.
        /// </summary>
        private static IList<string> ParseTrackingNumbers(BaseLinkerOrderLink link) =>
            (link?.TrackingNumbers ?? string.Empty)
            .Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToList();

        /// <inheritdoc />
        public virtual async Task<BaseLinkerOrderLink> GetLinkByOrderIdAsync(int orderId)
        {
            // Non-positive ids return null without querying the table.
            if (orderId <= 0)
            {
                return null;
            }

            // If an order has several links, the one with the lowest id is returned, so repeated
            // calls agree on the same record.
            return await _linkRepository.Table
                .Where(link => link.OrderId == orderId)
                .OrderBy(link => link.Id)
                .FirstOrDefaultAsync();
        }

        /// <inheritdoc />
        public virtual async Task<IList<BaseLinkerOrderLink>> GetLinksByOrderIdsAsync(int[] orderIds) =>
            await _linkRepository.Table
                .Where(link => orderIds.Contains(link.OrderId))
                .ToListAsync();

        /// <summary>
        /// Finds the synchronization link of an order that was imported from BaseLinker, matched by the external BaseLinker order id.
        /// </summary>
        public virtual async Task<BaseLinkerOrderLink> GetImportedLinkByBaseLinkerIdAsync(long baseLinkerOrderId)
        {
            if (baseLinkerOrderId <= 0)
            {
                return null;
            }

            // Only links with the Imported direction match, so an exported link carrying the same
            // BaseLinker id is not returned.
            return await _linkRepository.Table
                .Where(link => link.BaseLinkerOrderId == baseLinkerOrderId && link.DirectionId == (int)OrderLinkDirection.Imported)
                .OrderBy(link => link.Id)
                .FirstOrDefaultAsync();
        }

        /// <inheritdoc />
        public virtual async Task<BaseLinkerOrderLink> GetOrCreateLinkAsync(int orderId, int storeId, OrderLinkDirection direction)
        {
            // An existing link is returned as it is; the store and direction passed in are applied
            // only to a new link.
            var link = await GetLinkByOrderIdAsync(orderId);
            if (link != null)
            {
                return link;
            }

            link = new BaseLinkerOrderLink
            {
                OrderId           = orderId,
                StoreId           = storeId,
                Direction         = direction,
                CreatedOnUtc      = DateTime.UtcNow
            };

            // If the insert throws for any reason, the order is looked up again; a link found then
            // is returned, otherwise a NopException is raised, so the caller gets a stored link or
            // an exception.
            try
            {
                // The false argument skips publishing the entity-inserted event.
                await _linkRepository.InsertAsync(link, false);

                return link;
            }
            catch
            {
                // The link already exists (e.g. created concurrently) — load the existing one.
                return await GetLinkByOrderIdAsync(orderId)
                    ?? throw new NopException($"BaseLinker: link record for order #{orderId} could not be stored.");
            }
        }

        /// <inheritdoc />
        public virtual async Task InsertLinkAsync(BaseLinkerOrderLink link)
        {
            ArgumentNullException.ThrowIfNull(link);

            await _linkRepository.InsertAsync(link, false);
        }

        /// <inheritdoc />
        public virtual async Task UpdateLinkAsync(BaseLinkerOrderLink link)
        {
            ArgumentNullException.ThrowIfNull(link);

            await _linkRepository.UpdateAsync(link, false);
        }

        /// <inheritdoc />
        public virtual async Task RecordExportsAsync(IList<Order> orders)
        {
            if (orders == null || !orders.Any())
            {
                return;
            }

            var now   = DateTime.UtcNow;
            // ToDictionary needs at most one link per order id; two stored links for one order
            // would make it throw.
            var links = (await GetLinksByOrderIdsAsync(orders.Select(order => order.Id).ToArray()))
                .ToDictionary(link => link.OrderId);

            foreach (var order in orders)
            {
                // Orders without a link get a new Exported link that is added to the map, so the
                // same order id appearing again later in the list reuses it.
                if (!links.TryGetValue(order.Id, out var link))
                {
                    link = await GetOrCreateLinkAsync(order.Id, order.StoreId, OrderLinkDirection.Exported);
                    links[order.Id] = link;
                }

                // The first export time is set only once; an order exported at 10:00 and again at
                // 12:00 keeps first 10:00, last 12:00 and a count of 2.
                link.FirstExportedOnUtc ??= now;
                link.LastExportedOnUtc    = now;
                link.ExportCount++;

                // Each link is saved with its own update call, one per order.
                await _linkRepository.UpdateAsync(link, false);
            }
        }

        /// <inheritdoc />
        public virtual async Task<bool> QueueAsync(int storeId, int orderId, QueueAction action, int shipmentId = 0, string payload = null)
        {
            // Skip when the last waiting item of the order and action is equivalent.
            var lastPending = await _queueRepository.Table.Where(item => item.OrderId == orderId
                && item.ActionId == (int)action
                && item.ShipmentId == shipmentId
                && item.StatusId == (int)QueueStatus.Pending)
                .OrderByDescending(item => item.Id).FirstOrDefaultAsync();
            // Only the newest pending item is compared, and string equality treats two null
            // payloads as equal, so a repeated request without a payload adds nothing and returns
            // false.
            if (lastPending != null && lastPending.Payload == payload)
            {
                return false;
            }

            var now = DateTime.UtcNow;
            // Setting NextAttemptOnUtc to now makes the item due straight away for
            // GetDueQueueItemsAsync.
            await _queueRepository.InsertAsync(new BaseLinkerQueueItem
            {
                StoreId         = storeId,
                OrderId         = orderId,
                ShipmentId      = shipmentId,
                Action          = action,
                Status          = QueueStatus.Pending,
                Payload         = payload,
                Attempts        = 0,
                NextAttemptOnUtc = now,
                CreatedOnUtc    = now
            }, false);

            return true;
        }

        /// <inheritdoc />
        public virtual async Task UpdateQueueItemAsync(BaseLinkerQueueItem item)
        {
            ArgumentNullException.ThrowIfNull(item);

            await _queueRepository.UpdateAsync(item, false);
        }

        /// <inheritdoc />
        public virtual async Task<IList<BaseLinkerQueueItem>> GetDueQueueItemsAsync(int storeId, int count)
        {
            var now = DateTime.UtcNow;

            // Pending items of the store that are due are returned oldest first by id, capped at
            // count; items scheduled for later or in other states are left out.
            return await _queueRepository.Table
                .Where(item => item.StoreId == storeId
                    && item.StatusId == (int)QueueStatus.Pending
                    && item.NextAttemptOnUtc <= now)
                .OrderBy(item => item.Id)
                .Take(count)
                .ToListAsync();
        }

        /// <inheritdoc />
        public virtual async Task<IList<BaseLinkerQueueItem>> GetQueueItemsByOrderIdAsync(int orderId)
        {
            // Non-positive ids give an empty list, not null.
            if (orderId <= 0)
            {
                return new List<BaseLinkerQueueItem>();
            }

            // Newest first, so the latest action for the order comes first.
            return await _queueRepository.Table
                .Where(item => item.OrderId == orderId)
                .OrderByDescending(item => item.Id)
                .ToListAsync();
        }

        /// <inheritdoc />
        public virtual async Task<(int Pending, int Failed)> CountQueueItemsAsync(int? storeId)
        {
            var baseQuery = _queueRepository.Table;
            // Without a store id, the counts cover every store.
            if (storeId.HasValue)
            {
                baseQuery = baseQuery.Where(item => item.StoreId == storeId.Value);
            }

            // Pending and failed are counted with two separate queries on the same base query.
            var pending = await baseQuery.CountAsync(item => item.StatusId == (int)QueueStatus.Pending);
            var failed  = await baseQuery.CountAsync(item => item.StatusId == (int)QueueStatus.Failed);

            return (pending, failed);
        }

        /// <inheritdoc />
        public virtual async Task DeleteOldQueueItemsAsync(int days)
        {
            // Zero or negative days deletes nothing.
            if (days <= 0)
            {
                return;
            }

            // With days = 30, done and skipped items created more than 30 days ago are removed;
            // pending and failed items stay whatever their age.
            var before = DateTime.UtcNow.AddDays(-days);
            await _queueRepository.DeleteAsync(item => (item.StatusId == (int)QueueStatus.Done
                || item.StatusId == (int)QueueStatus.Skipped)
                && item.CreatedOnUtc < before);
        }

        /// <inheritdoc />
        public virtual async Task<int> GetOrCreateMethodIdAsync(MethodKind kind, string key, string name)
        {
            var methodKey = NormalizeKey(key);
            // An empty normalized key yields 0, meaning no method is recorded.
            if (string.IsNullOrEmpty(methodKey))
            {
                return 0;
            }

            // A cache hit returns the id without touching the table.
            var lookup = await LoadMethodLookupAsync(kind);
            if (lookup.TryGetValue(methodKey, out var existingId))
            {
                return existingId;
            }

            // A blank name falls back to the trimmed raw key rather than the normalized one; key "
            // DHL " with a null name gives Name "DHL" and MethodKey "dhl".
            var method = new BaseLinkerMethod
            {
                Kind = kind,
                MethodKey = methodKey,
                Name = CommonHelper.EnsureMaximumLength(string.IsNullOrWhiteSpace(name) ? key.Trim() : name.Trim(), 400),
                CreatedOnUtc = DateTime.UtcNow
            };

            // If the insert throws, the row is read back by kind and key; if none is found,
            // FirstOrDefault yields 0.
            try
            {
                await _methodRepository.InsertAsync(method, false);
                // The insert fills in the new record's Id.
                existingId = method.Id;
            }
            catch
            {
                // Another thread inserted the same method concurrently — read it back.
                existingId = (await _methodRepository.Table
                    .Where(m => m.KindId == (int)kind && m.MethodKey == methodKey)
                    .Select(m => m.Id)
                    .ToListAsync()).FirstOrDefault();
            }

            // Runs after both the insert and the read-back path, so later lookups rebuild from the
            // table rather than use a stale dictionary.
            await _cacheManager.RemoveByPrefixAsync(BaseLinkerCachePrefixes.BaseLinkerPrefix);

            return existingId;
        }

        /// <inheritdoc />
        public virtual async Task<IList<BaseLinkerMethod>> GetMethodsAsync(MethodKind kind) =>
            await _methodRepository.Table
                .Where(method => method.KindId == (int)kind)
                .OrderBy(method => method.Id)
                .ToListAsync();

        /// <inheritdoc />
        public virtual async Task<BaseLinkerMethod> GetMethodByIdAsync(int id)
        {
            // Non-positive ids return null without a query.
            if (id <= 0)
            {
                return null;
            }

            // The cache key function returns null, so the record is read without the repository
            // cache.
            return await _methodRepository.GetByIdAsync(id, cache => null);
        }

        #region Tracking numbers

        /// <inheritdoc />
        public virtual bool HasTrackingNumber(BaseLinkerOrderLink link, string trackingNumber)
        {
            if (link == null || string.IsNullOrWhiteSpace(trackingNumber))
            {
                return false;
            }

            // The trimmed input is compared case-insensitively with each stored number, so
            // "abc123" matches a stored "ABC123".
            return ParseTrackingNumbers(link).Contains(trackingNumber.Trim(), StringComparer.OrdinalIgnoreCase);
        }

        /// <inheritdoc />
        public virtual void AddTrackingNumber(BaseLinkerOrderLink link, string trackingNumber)
        {
            // Blank numbers and numbers already present are ignored, so the list keeps no
            // duplicates.
            if (link == null || string.IsNullOrWhiteSpace(trackingNumber) || HasTrackingNumber(link, trackingNumber))
            {
                return;
            }

            var numbers = ParseTrackingNumbers(link);
            numbers.Add(trackingNumber.Trim());
            // Numbers are rejoined with the platform newline; parsing splits on both carriage
            // return and line feed, so either line ending reads back. Adding "B" to "A" gives "A"
            // and "B" on two lines. Only the property changes, so the link still has to be saved,
            // for example with UpdateLinkAsync.
            link.TrackingNumbers = string.Join(Environment.NewLine, numbers);
        }

        #endregion
    }
}
