// Stand-in for nopCommerce's Nop.Data (the host program, on no registry here): SQLite through linq2db
// for entities, FluentMigrator for the plug-in's migrations.
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using FluentMigrator;
using FluentMigrator.Builders.Create;
using FluentMigrator.Builders.Create.Table;
using FluentMigrator.Infrastructure;
using FluentMigrator.Runner;
using FluentMigrator.Runner.Initialization;
using FluentMigrator.Runner.VersionTableInfo;
using LinqToDB;
using LinqToDB.Async;
using LinqToDB.Data;
using LinqToDB.Mapping;
using LinqToDB.Metadata;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Data.Mapping;
using Nop.Data.Mapping.Builders;

namespace Nop.Data
{
    public interface INopDataProvider
    {
        string ConnectionString { get; }
        DataConnection CreateDataConnection();
        IQueryable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity;
        TEntity InsertEntity<TEntity>(TEntity entity) where TEntity : BaseEntity;
        void DeleteEntity<TEntity>(TEntity entity) where TEntity : BaseEntity;
        void CreateTable<TEntity>() where TEntity : BaseEntity;
    }

    /// <summary>SQLite (Microsoft.Data.Sqlite) through linq2db.</summary>
    public class SqliteNopDataProvider : INopDataProvider
    {
        private readonly DataOptions _options;

        public SqliteNopDataProvider(string connectionString)
        {
            ConnectionString = connectionString;
            _options = new DataOptions()
                .UseSQLite(connectionString, LinqToDB.DataProvider.SQLite.SQLiteProvider.Microsoft)
                .UseMappingSchema(NopMappingSchema.Instance);
        }

        public string ConnectionString { get; }

        public DataConnection CreateDataConnection() => new(_options);

        public IQueryable<TEntity> GetTable<TEntity>() where TEntity : BaseEntity => new DataContext(_options).GetTable<TEntity>();

        public TEntity InsertEntity<TEntity>(TEntity entity) where TEntity : BaseEntity
        {
            using var db = CreateDataConnection();
            entity.Id = db.InsertWithInt32Identity(entity);
            return entity;
        }

        public void DeleteEntity<TEntity>(TEntity entity) where TEntity : BaseEntity
        {
            using var db = CreateDataConnection();
            db.Delete(entity);
        }

        public void CreateTable<TEntity>() where TEntity : BaseEntity
        {
            using var db = CreateDataConnection();
            db.CreateTable<TEntity>(tableOptions: TableOptions.CreateIfNotExists);
        }
    }

    /// <summary>
    /// Table names from <see cref="NameCompatibilityManager"/>; Id is the identity key; only plain
    /// scalar properties are columns (enums and enum wrappers are not).
    /// </summary>
    public class NopMappingSchema : IMetadataReader
    {
        public static readonly MappingSchema Instance = CreateSchema();

        private static MappingSchema CreateSchema()
        {
            var schema = new MappingSchema("Nop");
            schema.AddMetadataReader(new NopMappingSchema());
            return schema;
        }

        internal static bool IsColumnType(Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            return !type.IsEnum && (type.IsPrimitive || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
                || type == typeof(Guid) || type == typeof(byte[]));
        }

        public MappingAttribute[] GetAttributes(Type type) =>
            typeof(BaseEntity).IsAssignableFrom(type) ? [new TableAttribute(NameCompatibilityManager.GetTableName(type))] : [];

        public MappingAttribute[] GetAttributes(Type type, MemberInfo memberInfo)
        {
            if (!typeof(BaseEntity).IsAssignableFrom(type) || memberInfo is not PropertyInfo property)
                return [];

            if (!IsColumnType(property.PropertyType) || !property.CanWrite)
                return [new NotColumnAttribute()];

            return
            [
                new ColumnAttribute
                {
                    Name = NameCompatibilityManager.GetColumnName(type, property.Name),
                    IsPrimaryKey = property.Name == nameof(BaseEntity.Id),
                    IsIdentity = property.Name == nameof(BaseEntity.Id),
                    CanBeNull = !property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null
                }
            ];
        }

        public MemberInfo[] GetDynamicColumns(Type type) => [];

        public string GetObjectID() => nameof(NopMappingSchema);
    }

    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        Task<TEntity> GetByIdAsync(int? id, Func<ICacheKeyService, CacheKey> getCacheKey = null, bool useShortTermCache = false);
        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, Func<ICacheKeyService, CacheKey> getCacheKey = null);
        Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, int pageIndex = 0, int pageSize = int.MaxValue);
        Task InsertAsync(TEntity entity);
        Task UpdateAsync(TEntity entity);
        Task DeleteAsync(TEntity entity);
        Task DeleteAsync(IList<TEntity> entities);
        Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate);
    }

    /// <summary>Reads and writes the database directly; a unique-index violation throws.</summary>
    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly INopDataProvider _dataProvider;

        public EntityRepository(INopDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        /// <summary>
        /// nopCommerce's repository caches the row when getCacheKey is given. This stub ignores
        /// getCacheKey and useShortTermCache and queries the table on every call.
        /// </summary>
        public async Task<TEntity> GetByIdAsync(int? id, Func<ICacheKeyService, CacheKey> getCacheKey = null, bool useShortTermCache = false)
        {
            if (!id.HasValue || id.Value == 0)
                return null;

            using var db = _dataProvider.CreateDataConnection();
            return (await AsyncExtensions.ToListAsync(db.GetTable<TEntity>().Where(entity => entity.Id == id.Value))).FirstOrDefault();
        }

        /// <summary>
        /// getCacheKey is ignored here, whereas nopCommerce caches the list when it is given.
        /// </summary>
        public async Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, Func<ICacheKeyService, CacheKey> getCacheKey = null)
        {
            using var db = _dataProvider.CreateDataConnection();
            IQueryable<TEntity> query = db.GetTable<TEntity>();
            return await AsyncExtensions.ToListAsync(func?.Invoke(query) ?? query);
        }

        public async Task<IPagedList<TEntity>> GetAllPagedAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null, int pageIndex = 0, int pageSize = int.MaxValue)
        {
            using var db = _dataProvider.CreateDataConnection();
            IQueryable<TEntity> query = db.GetTable<TEntity>();
            query = func?.Invoke(query) ?? query;

            var count = query.Count();
            pageSize = Math.Max(pageSize, 1);
            var items = await AsyncExtensions.ToListAsync(query.Skip(Math.Max(pageIndex, 0) * pageSize).Take(pageSize));

            return new PagedList<TEntity>(items, pageIndex, pageSize, count);
        }

        /// <summary>
        /// No entity events are published on insert, update or delete in this stub. nopCommerce's
        /// repository publishes them by default.
        /// </summary>
        public async Task InsertAsync(TEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);
            using var db = _dataProvider.CreateDataConnection();
            entity.Id = await db.InsertWithInt32IdentityAsync(entity);
        }

        public async Task UpdateAsync(TEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);
            using var db = _dataProvider.CreateDataConnection();
            await db.UpdateAsync(entity);
        }

        /// <summary>
        /// The row is always removed. For entities implementing its soft-delete interface, such as
        /// products and categories, nopCommerce's repository instead sets Deleted and updates the
        /// row.
        /// </summary>
        public async Task DeleteAsync(TEntity entity)
        {
            ArgumentNullException.ThrowIfNull(entity);
            using var db = _dataProvider.CreateDataConnection();
            await db.DeleteAsync(entity);
        }

        /// <summary>
        /// Each batch of up to 500 Ids goes through the predicate overload, so these rows are
        /// removed outright too, not soft-deleted.
        /// </summary>
        public async Task DeleteAsync(IList<TEntity> entities)
        {
            ArgumentNullException.ThrowIfNull(entities);
            var ids = entities.Select(entity => entity.Id).ToList();
            foreach (var chunk in ids.Chunk(500))
                await DeleteAsync(entity => chunk.Contains(entity.Id));
        }

        public async Task<int> DeleteAsync(Expression<Func<TEntity, bool>> predicate)
        {
            using var db = _dataProvider.CreateDataConnection();
            return await db.GetTable<TEntity>().Where(predicate).DeleteAsync();
        }
    }
}

namespace Nop.Data.Mapping
{
    /// <summary>Table and column names that differ from the entity's own names.</summary>
    public interface INameCompatibility
    {
        Dictionary<Type, string> TableNames { get; }
        Dictionary<(Type, string), string> ColumnName { get; }
    }

    /// <summary>Reads every <see cref="INameCompatibility"/> of the loaded assemblies.</summary>
    public static class NameCompatibilityManager
    {
        private static readonly Lazy<(Dictionary<Type, string> Tables, Dictionary<(Type, string), string> Columns)> _names = new(() =>
        {
            var tables = new Dictionary<Type, string>();
            var columns = new Dictionary<(Type, string), string>();
            foreach (var type in TypeFinder.FindClassesOfType<INameCompatibility>())
            {
                var compatibility = (INameCompatibility)Activator.CreateInstance(type)!;
                foreach (var pair in compatibility.TableNames)
                    tables[pair.Key] = pair.Value;
                foreach (var pair in compatibility.ColumnName)
                    columns[pair.Key] = pair.Value;
            }

            return (tables, columns);
        });

        public static string GetTableName(Type type) => _names.Value.Tables.TryGetValue(type, out var name) ? name : type.Name;

        public static string GetColumnName(Type type, string propertyName) =>
            _names.Value.Columns.TryGetValue((type, propertyName), out var name) ? name : propertyName;
    }

    /// <summary>Finds concrete classes in the loaded application assemblies.</summary>
    public static class TypeFinder
    {
        public static IEnumerable<Type> FindClassesOfType(Type assignableTo, IEnumerable<Assembly> assemblies = null) =>
            (assemblies ?? AppDomain.CurrentDomain.GetAssemblies().Where(assembly => assembly.GetName().Name?.StartsWith("Nop") == true))
            .SelectMany(assembly =>
            {
                try { return assembly.GetTypes(); }
                catch (ReflectionTypeLoadException exception) { return exception.Types.Where(type => type != null)!; }
            })
            .Where(type => type is { IsClass: true, IsAbstract: false } && (assignableTo.IsAssignableFrom(type)
                || assignableTo.IsGenericTypeDefinition && type.GetInterfaces().Concat(BaseTypes(type))
                    .Any(parent => parent.IsGenericType && parent.GetGenericTypeDefinition() == assignableTo)));

        public static IEnumerable<Type> FindClassesOfType<T>() => FindClassesOfType(typeof(T));

        private static IEnumerable<Type> BaseTypes(Type type)
        {
            for (var current = type.BaseType; current != null; current = current.BaseType)
                yield return current;
        }
    }
}

namespace Nop.Data.Mapping.Builders
{
    public interface IEntityBuilder
    {
        void MapEntity(CreateTableExpressionBuilder table);
    }

    /// <summary>Declares the columns of an entity's table.</summary>
    public abstract class NopEntityBuilder<TEntity> : IEntityBuilder where TEntity : BaseEntity
    {
        public abstract void MapEntity(CreateTableExpressionBuilder table);
    }
}

namespace Nop.Data.Extensions
{
    public static class FluentMigratorExtensions
    {
        /// <summary>
        /// Creates the entity's table: an Id identity key, the columns of its entity builder, then
        /// the remaining plain properties.
        /// </summary>
        public static void TableFor<TEntity>(this ICreateExpressionRoot expressionRoot) where TEntity : BaseEntity
        {
            var type = typeof(TEntity);
            var builder = (CreateTableExpressionBuilder)expressionRoot.Table(NameCompatibilityManager.GetTableName(type));
            builder.WithColumn(nameof(BaseEntity.Id)).AsInt32().PrimaryKey().Identity();

            var entityBuilderType = TypeFinder.FindClassesOfType(typeof(NopEntityBuilder<TEntity>), [type.Assembly]).FirstOrDefault();
            if (entityBuilderType != null)
                ((IEntityBuilder)Activator.CreateInstance(entityBuilderType)!).MapEntity(builder);

            foreach (var property in type.GetProperties().Where(property => property.CanWrite && NopMappingSchema.IsColumnType(property.PropertyType)))
            {
                var columnName = NameCompatibilityManager.GetColumnName(type, property.Name);
                if (builder.Expression.Columns.Any(column => column.Name == columnName))
                    continue;

                var column = builder.WithColumn(columnName);
                var propertyType = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                var syntax = propertyType switch
                {
                    _ when propertyType == typeof(int) => column.AsInt32(),
                    _ when propertyType == typeof(long) => column.AsInt64(),
                    _ when propertyType == typeof(bool) => column.AsBoolean(),
                    _ when propertyType == typeof(decimal) => column.AsDecimal(18, 4),
                    _ when propertyType == typeof(DateTime) => column.AsDateTime2(),
                    _ when propertyType == typeof(Guid) => column.AsGuid(),
                    _ when propertyType == typeof(byte[]) => column.AsBinary(int.MaxValue),
                    _ when propertyType == typeof(double) => column.AsDouble(),
                    _ => column.AsString(int.MaxValue)
                };

                if (!property.PropertyType.IsValueType || Nullable.GetUnderlyingType(property.PropertyType) != null)
                    syntax.Nullable();
                else
                    syntax.NotNullable();
            }
        }
    }
}

namespace Nop.Data.Migrations
{
    public enum MigrationProcessType
    {
        NoMatter,
        Installation,
        Update
    }

    /// <summary>A migration with its date as version, and the process (install or update) it belongs to.</summary>
    public class NopMigrationAttribute : MigrationAttribute
    {
        public NopMigrationAttribute(string dateTime, string description, MigrationProcessType targetMigrationProcess = MigrationProcessType.NoMatter)
            : base(DateTime.ParseExact(dateTime, "yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture).Ticks, TransactionBehavior.None, description)
        {
            TargetMigrationProcess = targetMigrationProcess;
        }

        public MigrationProcessType TargetMigrationProcess { get; }
    }

    public interface IMigrationManager
    {
        void ApplyUpMigrations(Assembly assembly, MigrationProcessType migrationProcessType = MigrationProcessType.Installation);
        void ApplyDownMigrations(Assembly assembly);
    }

    /// <summary>
    /// Runs an assembly's migrations one by one through FluentMigrator on SQLite, without a
    /// surrounding transaction (migrations also write through the data provider), in loose
    /// compatibility mode (SQLite has no ALTER COLUMN).
    /// </summary>
    public class MigrationManager : IMigrationManager
    {
        private readonly INopDataProvider _dataProvider;

        public MigrationManager(INopDataProvider dataProvider)
        {
            _dataProvider = dataProvider;
        }

        private ServiceProvider CreateRunnerServices(Assembly assembly) => new ServiceCollection()
            .AddSingleton(_dataProvider)
            .AddFluentMigratorCore()
            .ConfigureRunner(runner => runner
                .AddSQLite(compatibilityMode: CompatibilityMode.LOOSE)
                .WithGlobalConnectionString(_dataProvider.ConnectionString)
                .ScanIn(assembly).For.Migrations())
            .Configure<RunnerOptions>(options => options.TransactionPerSession = false)
            .BuildServiceProvider(false);

        private static IMigrationInfo CreateMigrationInfo(IServiceProvider services, Type type, NopMigrationAttribute attribute) =>
            new MigrationInfo(attribute.Version, attribute.Description ?? type.Name, TransactionBehavior.None, false,
                () => (IMigration)ActivatorUtilities.CreateInstance(services, type));

        private static IEnumerable<(Type Type, NopMigrationAttribute Attribute)> GetMigrations(Assembly assembly) => assembly.GetTypes()
            .Where(type => typeof(IMigration).IsAssignableFrom(type) && !type.IsAbstract)
            .Select(type => (Type: type, Attribute: type.GetCustomAttribute<NopMigrationAttribute>()))
            .Where(migration => migration.Attribute != null)
            .OrderBy(migration => migration.Attribute.Version);

        public void ApplyUpMigrations(Assembly assembly, MigrationProcessType migrationProcessType = MigrationProcessType.Installation)
        {
            using var services = CreateRunnerServices(assembly);
            using var scope = services.CreateScope();
            var runner = (MigrationRunner)scope.ServiceProvider.GetRequiredService<IMigrationRunner>();
            var versionLoader = scope.ServiceProvider.GetRequiredService<IVersionLoader>();

            foreach (var (type, attribute) in GetMigrations(assembly))
            {
                if (attribute.TargetMigrationProcess != MigrationProcessType.NoMatter && attribute.TargetMigrationProcess != migrationProcessType)
                    continue;
                if (versionLoader.VersionInfo.HasAppliedMigration(attribute.Version))
                    continue;

                runner.ApplyMigrationUp(CreateMigrationInfo(scope.ServiceProvider, type, attribute), useTransaction: false);
                versionLoader.LoadVersionInfo();
            }
        }

        public void ApplyDownMigrations(Assembly assembly)
        {
            using var services = CreateRunnerServices(assembly);
            using var scope = services.CreateScope();
            var runner = (MigrationRunner)scope.ServiceProvider.GetRequiredService<IMigrationRunner>();
            var versionLoader = scope.ServiceProvider.GetRequiredService<IVersionLoader>();

            foreach (var (type, attribute) in GetMigrations(assembly).Reverse())
            {
                if (!versionLoader.VersionInfo.HasAppliedMigration(attribute.Version))
                    continue;

                runner.ApplyMigrationDown(CreateMigrationInfo(scope.ServiceProvider, type, attribute), useTransaction: false);
                versionLoader.LoadVersionInfo();
            }
        }
    }
}
