/*
 * Serves reads and deletes for attachments whose rows name a blob in one configured container,
 * while uploads and copies throw NotSupportedException. Each operation finds the attachment row by
 * id in the db context, then resolves the blob through GetBlobName and GetContainerAsync, both
 * virtual so the mapping can be overridden. The first two constructors build a BlobServiceClient
 * and chain into the third, which stores it with the db context and container name.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Talrenia.Attachments.Common.Helpers;
using Talrenia.Attachments.Data;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;

namespace Talrenia.Attachments.Storage.AzureBlob
{
    /// <summary>
    /// Read-only adapter for attachments persisted by the legacy blob storage
    /// scheme. Blob names are taken from the stored BlobId and the container
    /// name is lowercased.
    /// Tagged at routing time by <c>AttachmentLocation == "AzureBlobLegacy"</c>
    /// OR by existing rows with a null <c>AttachmentLocation</c> and a non-null <c>BlobId</c>.
    /// </summary>
    public class AzureBlobLegacyAttachments<TKey> : AbstractAttachments<TKey> where TKey : struct, IEquatable<TKey>
    {
        readonly BlobServiceClient _blobServiceClient;
        /// <summary>
        /// Kept as passed in and lowercased on each GetContainerAsync call.
        /// </summary>
        readonly string AzureBlobContainer;
        readonly IAttachmentsDbContext<TKey> db;

        public override string AttachmentLocation { get; } = "AzureBlobLegacy";

        public AzureBlobLegacyAttachments(IAttachmentsDbContext<TKey> db, string AzureBlobConnectionString, string Container, AbstractAttachmentsOptions options) :
            this(db, AzureBlobClientFactory.FromConnectionString(AzureBlobConnectionString), Container, options)
        {
        }

        public AzureBlobLegacyAttachments(IAttachmentsDbContext<TKey> db, Uri blobServiceUri, Azure.Core.TokenCredential credential, string Container, AbstractAttachmentsOptions options) :
            this(db, AzureBlobClientFactory.FromTokenCredential(blobServiceUri, credential), Container, options)
        {
        }

        public AzureBlobLegacyAttachments(IAttachmentsDbContext<TKey> db, BlobServiceClient blobServiceClient, string Container, AbstractAttachmentsOptions options) :
            base(options)
        {
            ArgumentNullException.ThrowIfNull(blobServiceClient);
            this.db = db;
            this.AzureBlobContainer = Container;
            this._blobServiceClient = blobServiceClient;
        }

        public override bool CanHandle(IAttachment<TKey> attachment)
        {
            // Besides whatever the base accepts, claims rows with no AttachmentLocation but a
            // BlobId.
            return base.CanHandle(attachment) || (attachment.AttachmentLocation == null && attachment.BlobId != null);
        }

        public virtual string GetBlobName(IAttachment<TKey> attachment)
        {
            // The stored BlobId is used verbatim as the blob name. A null attachment, such as a
            // row that Find did not locate, fails on the dereference instead.
            return attachment.BlobId ?? throw new InvalidOperationException($"Attachment {attachment.IDAttachment} is tagged AzureBlobLegacy but has no BlobId; cannot resolve the blob.");
        }

        public virtual Task<BlobContainerClient> GetContainerAsync()
        {
            // Azure container names must be lowercase, so "Attachments" becomes "attachments". No
            // network call is made, hence Task.FromResult.
            return Task.FromResult(this._blobServiceClient.GetBlobContainerClient(this.AzureBlobContainer.ToLowerInvariant()));
        }

        public override async Task<Stream> DownloadStreamingAsync(TKey IDAttachment, bool ShowPlaceholder)
        {
            // Any failure, whether a missing row, a missing BlobId, a missing blob or a network
            // error, ends up in the catch.
            try
            {
                var attachment = this.db.Attachment.Find(IDAttachment);
                var container = await GetContainerAsync();
                var blob = container.GetBlobClient(GetBlobName(attachment));
                var result = await blob.DownloadStreamingAsync();
                // The caller receives the live download stream and is responsible for disposing
                // it.
                return result.Value.Content;
            }
            catch
            {
                // With ShowPlaceholder set, the placeholder stream replaces the error. Otherwise
                // the original exception is rethrown unchanged.
                if (ShowPlaceholder)
                {
                    return UnavailableImageStreaming();
                }
                throw;
            }
        }

        public override async Task DeleteAsync(TKey IDAttachment)
        {
            var attachment = await this.db.Attachment.FindAsync(IDAttachment);
            // The name is resolved before the row is removed, so a missing BlobId throws before
            // anything is changed.
            var blobName = GetBlobName(attachment);
            this.db.Attachment.Remove(attachment);
            // The row removal is saved before the blob is touched. DeleteIfExistsAsync then treats
            // an already absent blob as success.
            await this.db.SaveChangesAsync();
            var container = await GetContainerAsync();
            var blob = container.GetBlobClient(blobName);
            await blob.DeleteIfExistsAsync();
        }

        public override Task<UploadResult<TKey>> UploadAsync(Stream stream, string FileName, string Subdirectory, UploadOptions options, CancellationToken cancellationToken = default)
        {
            throw new NotSupportedException("AzureBlobLegacy is read-only; uploads route to the default write provider.");
        }

        public override Task<UploadResult<TKey>> CopyAsync(TKey IDAttachmentSource, string DestinationFileName, string DestinationSubdirectory)
        {
            throw new NotSupportedException("AzureBlobLegacy is read-only.");
        }
    }
}
