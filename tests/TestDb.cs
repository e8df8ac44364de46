/*
 * An EF Core context over an in-memory database that the tests hand to the stores as their
 * attachments DbContext.
 */
using Microsoft.EntityFrameworkCore;
using Talrenia.Attachments.Data;
using Talrenia.Common.EFCore;

namespace Talrenia.Attachments.Storage.AzureBlob.Tests
{
    /// <summary>
    /// The caller's DbContext, over its own in-memory database.
    /// </summary>
    public class TestDb : DbContext, IAttachmentsDbContext<int>
    {
        /// <summary>
        /// A new GUID names the in-memory database, so each TestDb starts empty and shares no rows
        /// with any other.
        /// </summary>
        public TestDb() : base(new DbContextOptionsBuilder<TestDb>().UseInMemoryDatabase(Guid.NewGuid().ToString()).Options) { }

        public DbSet<Attachment<int>> Attachments { get; set; } = null!;

        /// <summary>
        /// Each access builds a new adapter over the same DbSet. SaveChangesAsync comes from
        /// DbContext and satisfies the interface.
        /// </summary>
        public IDbSet<IAttachment<int>> Attachment => new EFDbSet<IAttachment<int>, Attachment<int>>(Attachments);
    }
}
