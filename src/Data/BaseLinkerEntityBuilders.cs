/*
 * Sets column sizes and nullability for the plugin's four entities when their tables are created.
 * Each builder overrides MapEntity and lists only the string columns that need an explicit length
 * or null rule; the other properties use the framework's default mapping. The migration builds
 * each table from these mappings. A change here only reaches databases where that table does not
 * exist yet.
 */
using FluentMigrator.Builders.Create.Table;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using Nop.Data.Mapping.Builders;

namespace MelveVo.Plugin.Misc.BaseLinker.Data;

public class BaseLinkerOrderLinkBuilder : NopEntityBuilder<BaseLinkerOrderLink>
{
    /// <summary>
    /// TrackingNumbers is a single string column, so all tracking numbers kept for one order must
    /// fit together in 1000 characters.
    /// </summary>
    public override void MapEntity(CreateTableExpressionBuilder table) =>
        table
            .WithColumn(nameof(BaseLinkerOrderLink.LastUpdateType)).AsString(50).Nullable()
            .WithColumn(nameof(BaseLinkerOrderLink.LastUpdateValue)).AsString(400).Nullable()
            .WithColumn(nameof(BaseLinkerOrderLink.TrackingUrl)).AsString(400).Nullable()
            .WithColumn(nameof(BaseLinkerOrderLink.TrackingNumbers)).AsString(1000).Nullable()
            .WithColumn(nameof(BaseLinkerOrderLink.CourierName)).AsString(100).Nullable()
            .WithColumn(nameof(BaseLinkerOrderLink.MarketplaceName)).AsString(200).Nullable()
            .WithColumn(nameof(BaseLinkerOrderLink.MarketplaceAccount)).AsString(200).Nullable()
            .WithColumn(nameof(BaseLinkerOrderLink.MarketplaceTransactionId)).AsString(200).Nullable();
}

public class BaseLinkerQueueItemBuilder : NopEntityBuilder<BaseLinkerQueueItem>
{
    public override void MapEntity(CreateTableExpressionBuilder table) =>
        table
            .WithColumn(nameof(BaseLinkerQueueItem.LastError)).AsString(400).Nullable();
}

public class BaseLinkerLogBuilder : NopEntityBuilder<BaseLinkerLog>
{
    public override void MapEntity(CreateTableExpressionBuilder table) =>
        table
            .WithColumn(nameof(BaseLinkerLog.ActionName)).AsString(50).Nullable()
            .WithColumn(nameof(BaseLinkerLog.IpAddress)).AsString(50).Nullable();
}

public class BaseLinkerMethodBuilder : NopEntityBuilder<BaseLinkerMethod>
{
    /// <summary>
    /// MethodKey is the only column set to non-nullable here. The migration pairs it with KindId in
    /// a unique index, so every stored method needs a key.
    /// </summary>
    public override void MapEntity(CreateTableExpressionBuilder table) =>
        table
            .WithColumn(nameof(BaseLinkerMethod.MethodKey)).AsString(200).NotNullable()
            .WithColumn(nameof(BaseLinkerMethod.Name)).AsString(400).Nullable();
}
