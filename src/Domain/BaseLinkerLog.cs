/*
 * Holds one plugin log entry: store, order, action, message, details, duration and client address.
 * Its type and level are stored as integer ids.
 */
using System;
using Nop.Core;

namespace MelveVo.Plugin.Misc.BaseLinker.Domain;

public class BaseLinkerLog : BaseEntity
{
    public int StoreId { get; set; }
    public int LogTypeId { get; set; }
    public int LogLevelId { get; set; }
    public int OrderId { get; set; }
    public string ActionName { get; set; }
    public string Message { get; set; }
    public string Details { get; set; }
    public int DurationMs { get; set; }
    public string IpAddress { get; set; }
    public DateTime CreatedOnUtc { get; set; }

    /// <summary>
    /// Typed views over the stored ids. The cast does not check the value, so an id outside the
    /// enum reads back as an unnamed enum value.
    /// </summary>
    public BaseLinkerLogType LogType { get => (BaseLinkerLogType)LogTypeId; set => LogTypeId = (int)value; }
    public BaseLinkerLogLevel LogLevel { get => (BaseLinkerLogLevel)LogLevelId; set => LogLevelId = (int)value; }
}
