/*
 * Maps each plugin entity type to a table name constant in HNS.BaseLinker, so the data layer and
 * the migration resolve the same table names; no column names are remapped.
 */
using System;
using System.Collections.Generic;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using Nop.Data.Mapping;

namespace MelveVo.Plugin.Misc.BaseLinker.Data;

public class BaseNameCompatibility : INameCompatibility
{
    /// <summary>
    /// A new dictionary is built on every read of this property.
    /// </summary>
    public Dictionary<Type, string> TableNames => new()
    {
        { typeof(BaseLinkerOrderLink), HNS.BaseLinker.BaseLinkerOrderLinkTable },
        { typeof(BaseLinkerQueueItem), HNS.BaseLinker.BaseLinkerQueueItemTable },
        { typeof(BaseLinkerLog), HNS.BaseLinker.BaseLinkerLogTable },
        { typeof(BaseLinkerMethod), HNS.BaseLinker.BaseLinkerMethodTable }
    };

    public Dictionary<(Type type, string propertyName), string> ColumnName => new();
}
