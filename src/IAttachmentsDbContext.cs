using Talrenia.Common.EFCore;

namespace Talrenia.Attachments.Data
{
    /// <summary>
    /// Implemented by the application's DbContext.
    /// </summary>
    public interface IAttachmentsDbContext<TKey>
    {
        IDbSet<IAttachment<TKey>> Attachment { get; }

        Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
    }
}
