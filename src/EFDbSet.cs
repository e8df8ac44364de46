using Microsoft.EntityFrameworkCore;

namespace Talrenia.Common.EFCore
{
    /// <summary>
    /// An EF Core <see cref="DbSet{TEntity}"/> seen as a set of <typeparamref name="TInterface"/>,
    /// so an application's DbContext can hand its DbSet to the attachments code.
    /// </summary>
    public class EFDbSet<TInterface, TEntity> : IDbSet<TInterface> where TInterface : class where TEntity : class, TInterface, new()
    {
        private readonly DbSet<TEntity> set;

        public EFDbSet(DbSet<TEntity> set)
        {
            this.set = set;
        }

        public TInterface New() => new TEntity();

        public TInterface? Find<TKey>(TKey id) => set.Find(id);

        public async ValueTask<TInterface?> FindAsync<TKey>(TKey id) => await set.FindAsync(id);

        public void Add(TInterface entity) => set.Add((TEntity)entity);

        public void Remove(TInterface entity) => set.Remove((TEntity)entity);
    }
}
