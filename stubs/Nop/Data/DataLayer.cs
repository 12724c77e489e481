// Stand-in of nopCommerce's data provider: one SQLite file through linq2db, tables named by INameCompatibility.
using System.Linq.Expressions;
using System.Reflection;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;
using LinqToDB.DataProvider.SQLite;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Data.Mapping;

namespace Nop.Data
{
    /// <summary>Where the host's SQLite file is.</summary>
    public class DataSettings
    {
        /// <summary>
        /// Stores entities in one SQLite file through linq2db. Every NopDataConnection shares one
        /// mapping schema, whose NopMetadataReader names the tables and picks the columns.
        /// EntityRepository runs its queries and writes on that connection.
        /// </summary>
        public string ConnectionString { get; set; }
    }

    /// <summary>
    /// Maps entities by convention: the table named by NameCompatibilityManager, Id as identity key, and only
    /// plain-valued writable properties as columns (so enum wrappers such as Order.OrderStatus are not columns).
    /// </summary>
    public class NopMetadataReader : IMetadataReader
    {
        public static bool IsColumn(PropertyInfo property)
        {
            var type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            return property.CanWrite && property.GetIndexParameters().Length == 0 && !type.IsEnum
                && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid));
        }

        public MappingAttribute[] GetAttributes(Type type) =>
            typeof(BaseEntity).IsAssignableFrom(type) ? [new TableAttribute(NameCompatibilityManager.GetTableName(type))] : [];

        public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
        {
            if (!typeof(BaseEntity).IsAssignableFrom(type) || memberInfo is not PropertyInfo property)
                return [];
            if (!IsColumn(property))
                return [new NotColumnAttribute()];
            return property.Name == nameof(BaseEntity.Id)
                ? [new ColumnAttribute(), new PrimaryKeyAttribute(), new IdentityAttribute()]
                : [new ColumnAttribute()];
        }

        public MemberInfo[] GetDynamicColumns(Type type) => [];

        public string GetObjectID() => "." + nameof(NopMetadataReader) + ".";
    }

    public class NopDataConnection : DataConnection
    {
        private static readonly MappingSchema Schema = CreateSchema();

        private static MappingSchema CreateSchema()
        {
            var schema = new MappingSchema();
            schema.AddMetadataReader(new NopMetadataReader());
            return schema;
        }

        public NopDataConnection(DataSettings settings)
            : base(new DataOptions().UseSQLite(settings.ConnectionString, SQLiteProvider.Microsoft).UseMappingSchema(Schema)) { }

        /// <summary>Creates the table of each given entity type that does not exist yet.</summary>
        public void CreateTables(IEnumerable<Type> entityTypes)
        {
            var method = typeof(NopDataConnection).GetMethod(nameof(CreateTable), BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (var type in entityTypes)
                method.MakeGenericMethod(type).Invoke(this, null);
        }

        private void CreateTable<TEntity>() => this.CreateTable<TEntity>(tableOptions: TableOptions.CheckExistence);
    }

    /// <summary>Repository over the entity's table.</summary>
    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly NopDataConnection _dataConnection;

        public EntityRepository(NopDataConnection dataConnection)
        {
            _dataConnection = dataConnection;
        }

        public IQueryable<TEntity> Table => _dataConnection.GetTable<TEntity>();

        /// <summary>
        /// getCacheKey and includeDeleted are ignored here, unlike nopCommerce, which caches by the
        /// key and can skip soft-deleted rows.
        /// </summary>
        public async Task<TEntity> GetByIdAsync(int? id, Func<IStaticCacheManager, CacheKey> getCacheKey = null, bool includeDeleted = true) =>
            id is null or 0 ? null : await AsyncExtensions.FirstOrDefaultAsync(Table, entity => entity.Id == id);

        /// <summary>
        /// Every write here ignores publishEvent; nopCommerce publishes entity events when it is
        /// true.
        /// </summary>
        public async Task InsertAsync(TEntity entity, bool publishEvent = true) =>
            entity.Id = await _dataConnection.InsertWithInt32IdentityAsync(entity);

        public Task UpdateAsync(TEntity entity, bool publishEvent = true) => _dataConnection.UpdateAsync(entity);

        /// <summary>
        /// The row is always removed here, whereas nopCommerce only flags soft-deletable entities
        /// as Deleted.
        /// </summary>
        public Task DeleteAsync(TEntity entity, bool publishEvent = true) => _dataConnection.DeleteAsync(entity);

        public async Task DeleteAsync(IList<TEntity> entities, bool publishEvent = true)
        {
            var ids = entities.Select(entity => entity.Id).ToList();
            await Table.Where(entity => ids.Contains(entity.Id)).DeleteAsync();
        }

        public Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate) => Table.Where(predicate).DeleteAsync();
    }
}
