using MelveVo.Plugin.Misc.BaseLinker.Domain;
using Nop.Core;

namespace MelveVo.Plugin.Misc.BaseLinker.Services;

/// <summary>
/// Integration log service.
/// </summary>
public interface IBaseLinkerLogService
{
    /// <summary>
    /// Writes an integration log entry.
    /// </summary>
    /// <param name="settings">Plugin settings.</param>
    /// <param name="storeId">Store identifier.</param>
    /// <param name="logType">Area of the integration.</param>
    /// <param name="logLevel">Severity.</param>
    /// <param name="actionName">Method or corresponding action name.</param>
    /// <param name="message">Brief description.</param>
    /// <param name="details">Detailed data.</param>
    /// <param name="orderId">Order identifier, when applicable.</param>
    /// <param name="durationMs">Call duration in milliseconds.</param>
    /// <param name="ipAddress">Client IP address.</param>
    Task LogAsync(BaseLinkerSettings settings, int storeId, BaseLinkerLogType logType, BaseLinkerLogLevel logLevel,
        string actionName, string message, string details = null, int orderId = 0, int durationMs = 0, string ipAddress = null);

    /// <summary>
    /// Searches integration log records.
    /// </summary>
    /// <param name="createdFromUtc">Start date (UTC).</param>
    /// <param name="createdToUtc">End date (UTC).</param>
    /// <param name="storeId">Store identifier.</param>
    /// <param name="logTypeId">Log type identifier.</param>
    /// <param name="logLevelId">Log level identifier.</param>
    /// <param name="orderId">Order identifier.</param>
    /// <param name="searchText">Free text.</param>
    /// <param name="pageIndex">Page index.</param>
    /// <param name="pageSize">Page size.</param>
    /// <returns>Paged list.</returns>
    Task<IPagedList<BaseLinkerLog>> SearchAsync(DateTime? createdFromUtc = null, DateTime? createdToUtc = null,
        int? storeId = null, int? logTypeId = null, int? logLevelId = null, int? orderId = null,
        string searchText = null, int pageIndex = 0, int pageSize = int.MaxValue);

    /// <summary>
    /// Gets the number of log records related to an order.
    /// </summary>
    /// <param name="orderId">Order identifier.</param>
    /// <returns>Number of records.</returns>
    Task<int> CountByOrderAsync(int orderId);

    /// <summary>
    /// Gets a log record by identifier.
    /// </summary>
    /// <param name="id">Record identifier.</param>
    /// <returns>Record or <c>null</c>.</returns>
    Task<BaseLinkerLog> GetByIdAsync(int id);

    /// <summary>
    /// Deletes a log record.
    /// </summary>
    /// <param name="logItem">Record.</param>
    Task DeleteAsync(BaseLinkerLog logItem);

    /// <summary>
    /// Deletes log records by identifier.
    /// </summary>
    /// <param name="ids">Identifiers.</param>
    Task DeleteAsync(int[] ids);

    /// <summary>
    /// Deletes all log records.
    /// </summary>
    Task ClearAsync();

    /// <summary>
    /// Deletes log records older than the configured retention period.
    /// </summary>
    Task DeleteOldRecordsAsync();
}
