// Stands in for the nopCommerce host: Nop.Data, one in-memory store of every entity instead of a database.
using Nop.Core;
using Nop.Core.Caching;

namespace Nop.Data
{
    /// <summary>
    /// The host's database: one list per entity type. Ids are assigned on insert; reads return copies and
    /// writes store copies, so an entity changes only through Update (as with a database).
    /// </summary>
    public class NopDataStore
    {
        private readonly object _lock = new();
        private readonly Dictionary<Type, List<BaseEntity>> _tables = new();
        private readonly Dictionary<Type, int> _lastIds = new();

        private List<BaseEntity> Table(Type type)
        {
            if (!_tables.TryGetValue(type, out var table))
                _tables[type] = table = new List<BaseEntity>();
            return table;
        }

        public T Insert<T>(T entity) where T : BaseEntity
        {
            ArgumentNullException.ThrowIfNull(entity);
            lock (_lock)
            {
                _lastIds.TryGetValue(typeof(T), out var lastId);
                entity.Id = _lastIds[typeof(T)] = lastId + 1;
                Table(typeof(T)).Add(entity.CloneEntity());
            }
            return entity;
        }

        public void Update<T>(T entity) where T : BaseEntity
        {
            ArgumentNullException.ThrowIfNull(entity);
            lock (_lock)
            {
                var table = Table(typeof(T));
                var index = table.FindIndex(e => e.Id == entity.Id);
                if (index < 0)
                    throw new InvalidOperationException($"{typeof(T).Name} {entity.Id} does not exist");
                table[index] = entity.CloneEntity();
            }
        }

        /// <summary>
        /// Removes the entity from its list even for ISoftDeletedEntity types, unlike nopCommerce's
        /// repository, which for those only sets Deleted and updates the row.
        /// </summary>
        public void Delete<T>(T entity) where T : BaseEntity
        {
            ArgumentNullException.ThrowIfNull(entity);
            lock (_lock)
                Table(typeof(T)).RemoveAll(e => e.Id == entity.Id);
        }

        public int Delete<T>(Func<T, bool> predicate) where T : BaseEntity
        {
            lock (_lock)
                return Table(typeof(T)).RemoveAll(e => predicate((T)e));
        }

        public T GetById<T>(int id) where T : BaseEntity
        {
            lock (_lock)
                return (T)Table(typeof(T)).FirstOrDefault(e => e.Id == id)?.CloneEntity();
        }

        /// <summary>Copies of all entities of the type, optionally filtered/ordered by a query.</summary>
        public IList<T> Query<T>(Func<IQueryable<T>, IQueryable<T>> query = null) where T : BaseEntity
        {
            List<T> copies;
            lock (_lock)
                copies = Table(typeof(T)).Select(e => (T)e.CloneEntity()).ToList();
            return query == null ? copies : query(copies.AsQueryable()).ToList();
        }

        public IList<T> GetAll<T>(Func<T, bool> predicate = null) where T : BaseEntity
            => Query<T>(predicate == null ? null : q => q.Where(e => predicate(e)));
    }

    public interface IRepository<TEntity> where TEntity : BaseEntity
    {
        Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
            Func<ICacheKeyService, CacheKey> getCacheKey = null, bool includeDeleted = true);
    }

    public class EntityRepository<TEntity> : IRepository<TEntity> where TEntity : BaseEntity
    {
        private readonly NopDataStore _store;

        public EntityRepository(NopDataStore store) => _store = store;

        /// <summary>
        /// getCacheKey is ignored in this stub, so every call reads the store afresh, whereas
        /// nopCommerce's repository caches the result under the key it builds.
        /// </summary>
        public Task<IList<TEntity>> GetAllAsync(Func<IQueryable<TEntity>, IQueryable<TEntity>> func = null,
            Func<ICacheKeyService, CacheKey> getCacheKey = null, bool includeDeleted = true)
        {
            return Task.FromResult(_store.Query<TEntity>(query =>
            {
                if (!includeDeleted)
                    query = query.Where(e => !(e is ISoftDeletedEntity) || !((ISoftDeletedEntity)e).Deleted);
                return func == null ? query : func(query);
            }));
        }
    }
}
