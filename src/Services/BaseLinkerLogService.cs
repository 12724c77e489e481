/*
 * Stores, searches and purges the plugin's integration log rows through one repository. LogAsync
 * drops entries below the verbosity set in the given settings and writes the rest with capped
 * lengths and redacted details. SearchAsync joins optional filters into one paged query, newest
 * first. The delete methods remove rows by item, by id list, all at once, or by age, and the age
 * limit is read from the settings saved for all stores.
 */
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using MelveVo.Plugin.Misc.BaseLinker.Logger;
using Nop.Core;
using Nop.Data;
using Nop.Services.Configuration;
using System;
using System.Linq;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.BaseLinker.Services
{
    /// <summary>
    /// Implements <see cref="IBaseLinkerLogService"/> over the integration log table.
    /// </summary>
    public class BaseLinkerLogService : IBaseLinkerLogService
    {
        private readonly IRepository<BaseLinkerLog> _logRepository;
        private readonly ISettingService _settingService;

        public BaseLinkerLogService(
            IRepository<BaseLinkerLog> logRepository,
            ISettingService settingService)
        {
            _logRepository  = logRepository;
            _settingService = settingService;
        }

        /// <inheritdoc />
        public virtual async Task LogAsync(BaseLinkerSettings settings, int storeId, BaseLinkerLogType logType, BaseLinkerLogLevel logLevel,
            string actionName, string message, string details = null, int orderId = 0, int durationMs = 0, string ipAddress = null)
        {
            // Honour the configured verbosity.
            if ((settings.LogMode == IntegrationLogMode.WarningsAndErrors && logLevel == BaseLinkerLogLevel.Success)
                || (settings.LogMode == IntegrationLogMode.ErrorsOnly && logLevel != BaseLinkerLogLevel.Error))
            {
                // For example, WarningsAndErrors stops Success entries here and ErrorsOnly stops
                // Success and Warning; any other mode logs every level.
                return;
            }

            // Details are redacted first and then cut to MaxLoggedDetailsLength; the message is
            // stored uncut, and the false argument inserts the row without publishing an entity
            // event.
            await _logRepository.InsertAsync(new BaseLinkerLog
            {
                StoreId      = storeId,
                LogType      = logType,
                LogLevel     = logLevel,
                OrderId      = orderId,
                ActionName   = CommonHelper.EnsureMaximumLength(actionName ?? string.Empty, 50),
                Message      = message,
                Details      = BaseLinkerLogRedactor.Truncate(BaseLinkerLogRedactor.Redact(details), BaseLinkerDefaults.MaxLoggedDetailsLength),
                DurationMs   = durationMs,
                IpAddress    = ipAddress == null ? null : CommonHelper.EnsureMaximumLength(ipAddress, 50),
                CreatedOnUtc = DateTime.UtcNow
            }, false);
        }

        /// <inheritdoc />
        public virtual async Task<IPagedList<BaseLinkerLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
            int? storeId = null, int? logTypeId = null, int? logLevelId = null, int? orderId = null,
            string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            var query = _logRepository.Table;

            // Both date bounds are inclusive, and a null filter adds no condition.
            if (createdFromUtc.HasValue)
                query = query.Where(log => log.CreatedOnUtc >= createdFromUtc.Value);
            if (createdToUtc.HasValue)
                query = query.Where(log => log.CreatedOnUtc <= createdToUtc.Value);
            if (storeId.HasValue)
                query = query.Where(log => log.StoreId == storeId.Value);
            if (logTypeId.HasValue)
                query = query.Where(log => log.LogTypeId == logTypeId.Value);
            if (logLevelId.HasValue)
                query = query.Where(log => log.LogLevelId == logLevelId.Value);
            if (orderId.HasValue)
                query = query.Where(log => log.OrderId == orderId.Value);
            // Blank search text is ignored; otherwise the trimmed text is matched as a substring
            // of the action name, message or details.
            if (!string.IsNullOrWhiteSpace(searchText))
            {
                var text = searchText.Trim();
                query = query.Where(log => log.ActionName.Contains(text) || log.Message.Contains(text) || log.Details.Contains(text));
            }

            // The id breaks ties between rows with the same time, so pages stay stable.
            query = query.OrderByDescending(log => log.CreatedOnUtc).ThenByDescending(log => log.Id);

            // The total is counted before paging, so the paged list knows the full size.
            var totalCount = await query.CountAsync();
            var items = await query.Skip(pageIndex * pageSize).Take(pageSize).ToListAsync();

            return new PagedList<BaseLinkerLog>(items, pageIndex, pageSize, totalCount);
        }

        /// <inheritdoc />
        public virtual async Task<int> CountByOrderAsync(int orderId) =>
            await _logRepository.Table.CountAsync(log => log.OrderId == orderId);

        /// <inheritdoc />
        public virtual async Task<BaseLinkerLog> GetByIdAsync(int id)
        {
            // Ids that are not positive return null without a query.
            if (id <= 0)
            {
                return null;
            }

            // The cache-key function returns null, so the row is read without caching.
            return await _logRepository.GetByIdAsync(id, cache => null);
        }

        /// <inheritdoc />
        public virtual async Task DeleteAsync(BaseLinkerLog logItem)
        {
            // Deletion is by id predicate, so only the id of the passed item matters.
            ArgumentNullException.ThrowIfNull(logItem);

            await _logRepository.DeleteAsync(log => log.Id == logItem.Id);
        }

        /// <inheritdoc />
        public virtual async Task DeleteAsync(int[] ids) =>
            await _logRepository.DeleteAsync(log => ids.Contains(log.Id));

        /// <inheritdoc />
        public virtual async Task ClearAsync() =>
            await _logRepository.DeleteAsync(log => true);

        /// <inheritdoc />
        public virtual async Task DeleteOldRecordsAsync()
        {
            // The retention period is saved for all stores only.
            var days = (await _settingService.LoadSettingAsync<BaseLinkerSettings>(0)).LogRetentionDays;
            // A retention of zero or fewer days keeps every row.
            if (days <= 0)
            {
                return;
            }

            // For example, with 30 days the rows created more than 30 days before now are deleted.
            var before = DateTime.UtcNow.AddDays(-days);
            await _logRepository.DeleteAsync(log => log.CreatedOnUtc < before);
        }
    }
}
