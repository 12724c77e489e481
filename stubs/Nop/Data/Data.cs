// Stand-in of nopCommerce's data layer (Nop.Data): repositories, name mapping, entity builders and migrations.
using System.Linq.Expressions;
using FluentMigrator.Builders.Create.Table;
using Nop.Core;
using Nop.Core.Caching;

namespace Nop.Data
{
    /// <summary>
    /// Declares the repository contract and the mapping, migration and async LINQ helpers.
    /// CreateTableIfNotExists names the table through NameCompatibilityManager and lets the
    /// entity's NopEntityBuilder map its columns first. It then adds every other NopMetadataReader
    /// column, making string and Nullable columns nullable and all others not.
    /// </summary>
    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        IQueryable<TEntity> Table { get; }
        Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true);
        Task InsertAsync(TEntity entity, bool publishEvent = true);
        Task UpdateAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(TEntity entity, bool publishEvent = true);
        Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true);
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }
}
namespace Nop.Data.Mapping
{
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type type, string propertyName), string> ColumnName { get; }
    }
    /// <summary>Stand-in: table names from every INameCompatibility implementation loaded, else the type name.</summary>
    public static class NameCompatibilityManager
    {
        /// <summary>
        /// Only TableNames is read here; the ColumnName entries are never used, whereas nopCommerce
        /// also renames columns from them.
        /// </summary>
        private static readonly Lazy<Dictionary<Type, string>> TableNames = new(() => AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(assembly => { try { return assembly.GetTypes(); } catch (System.Reflection.ReflectionTypeLoadException e) { return e.Types.OfType<Type>().ToArray(); } })
            .Where(type => typeof(INameCompatibility).IsAssignableFrom(type) && type.IsClass && !type.IsAbstract)
            .SelectMany(type => ((INameCompatibility)Activator.CreateInstance(type)).TableNames)
            .ToDictionary(pair => pair.Key, pair => pair.Value));

        public static string GetTableName(Type type) => TableNames.Value.TryGetValue(type, out var name) ? name : type.Name;
    }
}
namespace Nop.Data.Mapping.Builders
{
    public interface IEntityBuilder
    {
        void MapEntity(CreateTableExpressionBuilder table);
    }
    public abstract class NopEntityBuilder<TEntity> : IEntityBuilder where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}
namespace Nop.Data.Migrations
{
    public enum MigrationProcessType { NoMatter, Installation, Update }
    public class NopMigrationAttribute : FluentMigrator.MigrationAttribute
    {
        /// <summary>
        /// targetMigrationProcess is dropped here, so unlike nopCommerce's attribute this one keeps
        /// no installation or update target.
        /// </summary>
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss:fffffff", System.Globalization.CultureInfo.InvariantCulture).Ticks, description) { }
    }
}
namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the entity's table: Id as identity key, the columns its NopEntityBuilder maps, then one column
        /// per other mapped property (see NopMetadataReader.IsColumn).
        /// </summary>
        public static void CreateTableIfNotExists<TEntity>(this FluentMigrator.MigrationBase migration) where TEntity : BaseEntity
        {
            var tableName = Mapping.NameCompatibilityManager.GetTableName(typeof(TEntity));
            if (migration.Schema.Table(tableName).Exists())
                return;

            var table = (CreateTableExpressionBuilder)migration.Create.Table(tableName);
            table.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();
            // The builder is sought only in the entity's own assembly, while nopCommerce's type
            // finder searches all loaded assemblies.
            var builderType = typeof(TEntity).Assembly.GetTypes().FirstOrDefault(type => typeof(Mapping.Builders.NopEntityBuilder<TEntity>).IsAssignableFrom(type) && !type.IsAbstract);
            if (builderType != null)
                ((Mapping.Builders.IEntityBuilder)Activator.CreateInstance(builderType)).MapEntity(table);

            foreach (var property in typeof(TEntity).GetProperties().Where(NopMetadataReader.IsColumn))
            {
                if (table.Expression.Columns.Any(column => column.Name == property.Name))
                    continue;
                var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var column = table.WithColumn(property.Name);
                var typed = type == typeof(string) ? column.AsString(int.MaxValue)
                    : type == typeof(bool) ? column.AsBoolean()
                    : type == typeof(long) ? column.AsInt64()
                    : type == typeof(decimal) ? column.AsDecimal(18, 4)
                    : type == typeof(DateTime) ? column.AsDateTime2()
                    : type == typeof(Guid) ? column.AsGuid()
                    : type == typeof(double) ? column.AsDouble()
                    : column.AsInt32();
                if (type == typeof(string) || property.PropertyType != type)
                    typed.Nullable();
                else
                    typed.NotNullable();
            }
        }
    }
}
namespace System.Linq
{
    using LinqToDB.Async;
    /// <summary>Stand-in: the async LINQ calls the plugin makes on repository queries, run by linq2db.</summary>
    public static class AsyncIQueryableExtensions
    {
        public static Task<List<TSource>> ToListAsync<TSource>(this IQueryable<TSource> source) => AsyncExtensions.ToListAsync(source);
        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source) => AsyncExtensions.FirstOrDefaultAsync(source);
        public static Task<TSource> FirstOrDefaultAsync<TSource>(this IQueryable<TSource> source, Expressions.Expression<Func<TSource, bool>> predicate) => AsyncExtensions.FirstOrDefaultAsync(source, predicate);
        public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source) => AsyncExtensions.CountAsync(source);
        public static Task<int> CountAsync<TSource>(this IQueryable<TSource> source, Expressions.Expression<Func<TSource, bool>> predicate) => AsyncExtensions.CountAsync(source, predicate);
        public static Task<bool> AnyAsync<TSource>(this IQueryable<TSource> source, Expressions.Expression<Func<TSource, bool>> predicate) => AsyncExtensions.AnyAsync(source, predicate);
    }
}
