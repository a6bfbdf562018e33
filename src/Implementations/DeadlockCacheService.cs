using System.Collections.Concurrent;
using SAL.API;
using GarsaTec.Definitions;

namespace GarsaTec.Implementations
{
    /// <summary>
    /// The cache a repository keeps in memory: a lock-free keyed store whose missing ids raise the
    /// model's NotFound error.
    /// </summary>
    public class DeadlockCacheService<TKey, TEntity> : CacheService<TKey, TEntity>
        where TEntity : IEntity<TKey>
    {
        public DeadlockCacheService()
            : base(new ConcurrentDictionary<TKey, TEntity>(), () => SalError.CreateException(typeof(TEntity).Name + "NotFound", "Запись не найдена"))
        {
        }
    }
}
