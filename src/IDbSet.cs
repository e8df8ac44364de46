namespace Talrenia.Common.EFCore
{
    /// <summary>
    /// The entity set that the attachments code reads and writes, seen through an interface type.
    /// </summary>
    public interface IDbSet<TEntity> where TEntity : class
    {
        TEntity New();

        TEntity? Find<TKey>(TKey id);

        ValueTask<TEntity?> FindAsync<TKey>(TKey id);

        void Add(TEntity entity);

        void Remove(TEntity entity);
    }
}
