/*
 * Creates the plugin's schema: the four tables from their entity mappings, then seven indexes on
 * them. Tables come first because each index needs its table to exist. Every step first checks
 * whether the table or index already exists, so running Up on a partly built schema only adds what
 * is missing. Table names come through NameCompatibilityManager, which applies the names mapped in
 * BaseNameCompatibility, so the index statements target the tables CreateTableIfNotExists made.
 */
using System;
using FluentMigrator;
using MelveVo.Plugin.Misc.BaseLinker.Domain;
using Nop.Data.Extensions;
using Nop.Data.Mapping;
using Nop.Data.Migrations;

namespace MelveVo.Plugin.Misc.BaseLinker.Data.Migrations;

[NopMigration("2026/11/19 14:27:36:4829157", "MelveVo.BaseLinker base schema", MigrationProcessType.NoMatter)]
public class SchemaMigration : Migration
{
    /// <summary>
    /// The same fixed names are used to check for an index and to create it, so renaming one leaves
    /// the old index in place and adds a second.
    /// </summary>
    private const string Ix_OrderLink_OrderId = "IX_ZENDATRA_BL_Order_OrderId";
    private const string Ix_OrderLink_BaseLinkerOrderId = "IX_ZENDATRA_BL_Order_BaseLinkerOrderId";
    private const string Ix_Queue_StatusIdNextAttemptOnUtc = "IX_ZENDATRA_BL_Queue_StatusId_NextAttemptOnUtc";
    private const string Ix_Queue_OrderId = "IX_ZENDATRA_BL_Queue_OrderId";
    private const string Ix_Log_CreatedOnUtc = "IX_ZENDATRA_BL_Log_CreatedOnUtc";
    private const string Ix_Log_OrderId = "IX_ZENDATRA_BL_Log_OrderId";
    private const string Ix_Method_KindIdMethodKey = "IX_ZENDATRA_BL_Method_KindId_MethodKey";

    private static string T_OrderLink => NameCompatibilityManager.GetTableName(typeof(BaseLinkerOrderLink));
    private static string T_Queue => NameCompatibilityManager.GetTableName(typeof(BaseLinkerQueueItem));
    private static string T_Log => NameCompatibilityManager.GetTableName(typeof(BaseLinkerLog));
    private static string T_Method => NameCompatibilityManager.GetTableName(typeof(BaseLinkerMethod));

    public override void Up()
    {
        this.CreateTableIfNotExists<BaseLinkerOrderLink>();
        this.CreateTableIfNotExists<BaseLinkerQueueItem>();
        this.CreateTableIfNotExists<BaseLinkerLog>();
        this.CreateTableIfNotExists<BaseLinkerMethod>();

        if (!Schema.Table(T_OrderLink).Index(Ix_OrderLink_OrderId).Exists())
        {
            // Unique: an order can have at most one link row, and a second insert with the same
            // OrderId fails at the database.
            Create.Index(Ix_OrderLink_OrderId).OnTable(T_OrderLink)
                .OnColumn(nameof(BaseLinkerOrderLink.OrderId)).Ascending()
                .WithOptions().Unique().WithOptions().NonClustered();
        }

        if (!Schema.Table(T_OrderLink).Index(Ix_OrderLink_BaseLinkerOrderId).Exists())
        {
            // Not unique, so the same BaseLinker order id may appear on more than one link row.
            Create.Index(Ix_OrderLink_BaseLinkerOrderId).OnTable(T_OrderLink)
                .OnColumn(nameof(BaseLinkerOrderLink.BaseLinkerOrderId)).Ascending()
                .WithOptions().NonClustered();
        }

        if (!Schema.Table(T_Queue).Index(Ix_Queue_StatusIdNextAttemptOnUtc).Exists())
        {
            // Status comes first, then next attempt time, which suits queries that match one
            // status and scan a range of due times.
            Create.Index(Ix_Queue_StatusIdNextAttemptOnUtc).OnTable(T_Queue)
                .OnColumn(nameof(BaseLinkerQueueItem.StatusId)).Ascending()
                .OnColumn(nameof(BaseLinkerQueueItem.NextAttemptOnUtc)).Ascending()
                .WithOptions().NonClustered();
        }

        if (!Schema.Table(T_Queue).Index(Ix_Queue_OrderId).Exists())
        {
            Create.Index(Ix_Queue_OrderId).OnTable(T_Queue)
                .OnColumn(nameof(BaseLinkerQueueItem.OrderId)).Ascending()
                .WithOptions().NonClustered();
        }

        if (!Schema.Table(T_Log).Index(Ix_Log_CreatedOnUtc).Exists())
        {
            // Descending, so newest-first reads of the log can follow the index order.
            Create.Index(Ix_Log_CreatedOnUtc).OnTable(T_Log)
                .OnColumn(nameof(BaseLinkerLog.CreatedOnUtc)).Descending()
                .WithOptions().NonClustered();
        }

        if (!Schema.Table(T_Log).Index(Ix_Log_OrderId).Exists())
        {
            Create.Index(Ix_Log_OrderId).OnTable(T_Log)
                .OnColumn(nameof(BaseLinkerLog.OrderId)).Ascending()
                .WithOptions().NonClustered();
        }

        if (!Schema.Table(T_Method).Index(Ix_Method_KindIdMethodKey).Exists())
        {
            // Unique across the pair: the same MethodKey may repeat under different kinds, but not
            // within one kind.
            Create.Index(Ix_Method_KindIdMethodKey).OnTable(T_Method)
                .OnColumn(nameof(BaseLinkerMethod.KindId)).Ascending()
                .OnColumn(nameof(BaseLinkerMethod.MethodKey)).Ascending()
                .WithOptions().Unique().WithOptions().NonClustered();
        }
    }

    public override void Down()
    {
        // Removes the log table and then the queue table, each only if present; the link and
        // method tables are left as they are.
        if (Schema.Table(T_Log).Exists()) Delete.Table(T_Log);
        if (Schema.Table(T_Queue).Exists()) Delete.Table(T_Queue);
    }
}
