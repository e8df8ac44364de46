/*
 * Stores attachment bytes as blobs in one Azure Blob Storage container and keeps a metadata row
 * for each attachment in the attachments database context. Record-based methods find the row by
 * key and build the blob name from its Directory and FileName. The path-first methods address blob
 * names directly and never touch a row. Every method gets the container through GetContainerAsync:
 * writing methods create the container if it is missing, and reading methods do not. Uploads and
 * copies write the blob before they add and save the row, while deletes remove and save the row
 * before deleting the blob.
 */
using Azure;
using Azure.Core;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Talrenia.Attachments.Data;
using Talrenia.Common.Models;
using Talrenia.Attachments.Common.Helpers;

namespace Talrenia.Attachments.Storage.AzureBlob
{
    /// <summary>
    /// The key type is a value type that can be compared for equality, matching the IDAttachment
    /// values the context's Find and FindAsync take.
    /// </summary>
    public class AzureBlobAttachments<TKey> : AbstractAttachments<TKey>, IAttachments<TKey>, IAttachmentBlobStore where TKey : struct, IEquatable<TKey>
    {
        private readonly BlobServiceClient _blobServiceClient;

        /// <summary>
        /// Kept as given and lowercased on each use in GetContainerAsync.
        /// </summary>
        private readonly string AzureBlobContainer;

        /// <summary>
        /// Rows in this context hold the Directory and FileName that, joined by GetBlobClient,
        /// locate each blob.
        /// </summary>
        private readonly IAttachmentsDbContext<TKey> db;

        // Connection-string constructor.
        public AzureBlobAttachments(IAttachmentsDbContext<TKey> db, string AzureBlobConnectionString, string Container, AbstractAttachmentsOptions options)
            : this(db, AzureBlobClientFactory.FromConnectionString(AzureBlobConnectionString), Container, options)
        { }

        // Token-credential constructor — no connection string needed on the service principal.
        public AzureBlobAttachments(IAttachmentsDbContext<TKey> db, Uri blobServiceUri, TokenCredential credential, string Container, AbstractAttachmentsOptions options)
            : this(db, AzureBlobClientFactory.FromTokenCredential(blobServiceUri, credential), Container, options)
        { }

        /// <summary>
        /// Stamped on every row this class creates, in UploadAsync and CopyAsync.
        /// </summary>
        public override string AttachmentLocation { get; } = "AzureBlob";
        /// <summary>
        /// The other two constructors delegate here. Only the client is null-checked, so a null
        /// Container throws later, at ToLowerInvariant on the first container access.
        /// </summary>
        public AzureBlobAttachments(IAttachmentsDbContext<TKey> db, BlobServiceClient blobServiceClient, string Container, AbstractAttachmentsOptions options) : base(options)
        {
            ArgumentNullException.ThrowIfNull(blobServiceClient);
            this.db = db;
            AzureBlobContainer = Container;
            _blobServiceClient = blobServiceClient;
        }

        public virtual async Task<BlobContainerClient> GetContainerAsync(bool CreateIfNotExists)
        {
            // Azure container names must be lowercase, so "Invoices" resolves to the container
            // "invoices".
            var container = _blobServiceClient.GetBlobContainerClient(AzureBlobContainer.ToLowerInvariant());
            // Readers pass false, so a missing container shows up as a failure of the later blob
            // call rather than being created.
            if (CreateIfNotExists)
                await container.CreateIfNotExistsAsync();
            return container;
        }

        /// <summary>
        /// Trailing slashes are trimmed before joining, so "docs/" and "a.pdf" give "docs/a.pdf". A
        /// null, empty or whitespace subdirectory puts the file at the container root. Leading
        /// slashes are not trimmed.
        /// </summary>
        public virtual BlobClient GetBlobClient(BlobContainerClient container, string Subdirectory, string FileName) =>
            string.IsNullOrWhiteSpace(Subdirectory) ? container.GetBlobClient(FileName) : container.GetBlobClient($"{Subdirectory.TrimEnd('/')}/{FileName}");

        /// <summary>
        /// The catch takes any failure, including a missing row, blob or container. With
        /// ShowPlaceholder the base class's unavailable-image stream is returned, and otherwise the
        /// original exception is rethrown with its stack intact.
        /// </summary>
        public override async Task<Stream?> DownloadStreamingAsync(TKey IDAttachment, bool ShowPlaceholder)
        {
            try
            {
                return (await DownloadBlob(IDAttachment)).Content;
            }
            catch
            {
                if (ShowPlaceholder)
                    return UnavailableImageStreaming();
                throw;
            }
        }

        public virtual async Task<BlobDownloadStreamingResult> DownloadBlob(TKey IDAttachment)
        {
            // Synchronous lookup. If no row has this key, the result is null and the Directory
            // access below throws.
            IAttachment<TKey> attachment = db.Attachment.Find(IDAttachment);
            var container = await GetContainerAsync(false);

            // The returned result carries the open content stream, which DownloadStreamingAsync
            // passes to its caller.
            return (await GetBlobClient(container, attachment.Directory!, attachment.FileName!).DownloadStreamingAsync()).Value;
        }

        public override async Task<UploadResult<TKey>> UploadAsync(Stream stream, string FileName, string Subdirectory,
            UploadOptions options, CancellationToken cancellationToken = default)
        {
            // Preprocessors may return a different stream and a cleaned name, and s is compared
            // with the caller's stream in the finally block.
            var (s, cleanName) = await ApplyPreprocessorsAsync(stream, FileName, options, cancellationToken);

            try
            {
                BlobContainerClient container = await GetContainerAsync(true);
                BlobClient blob = GetBlobClient(container, Subdirectory, cleanName);
                // A blob already at this name belongs to another row, so the new bytes get a name
                // of their own, which the result's FileName gives back.
                if (await blob.ExistsAsync(cancellationToken))
                    blob = GetBlobClient(container, Subdirectory, cleanName = $"{Guid.NewGuid():N}-{cleanName}");

                // Without overwrite, an existing blob at the same name is never replaced.
                await blob.UploadAsync(s, overwrite: false, cancellationToken);

                // The row records the final name, which may carry the 32-hex-digit GUID prefix
                // from the "N" format, so later lookups find the renamed blob.
                IAttachment<TKey> attachment = db.Attachment.New();
                attachment.FileName = cleanName;
                attachment.Directory = Subdirectory;
                attachment.AttachmentLocation = AttachmentLocation;
                // BlobId is a fresh GUID string unrelated to the blob's name, and none of the blob
                // calls here use it.
                attachment.BlobId = Guid.NewGuid().ToString();

                db.Attachment.Add(attachment);
                await db.SaveChangesAsync();

                return new UploadResult<TKey> { IDAttachment = attachment.IDAttachment, BlobId = attachment.BlobId, FileName = attachment.FileName };
            }
            finally
            {
                // Disposes only a stream the preprocessors created, even when the upload or save
                // fails. The caller's own stream is left to the caller.
                if (s != stream)
                    await s.DisposeAsync();
            }
        }

        // Writes bytes to the container WITHOUT creating an Attachment row. Returns the blob's byte length.
        protected virtual async Task<long> WriteBlobAsync(string Subdirectory, string FileName, Stream stream, CancellationToken ct)
        {
            // Unlike UploadAsync, it checks for no existing name, and overwrite: true replaces
            // whatever blob already sits at that path.
            BlobContainerClient container = await GetContainerAsync(true);
            BlobClient blob = GetBlobClient(container, Subdirectory, FileName);

            await blob.UploadAsync(stream, overwrite: true, ct);

            // The length is read back from the service, so it is the stored size rather than a
            // count taken from the stream.
            BlobProperties props = (await blob.GetPropertiesAsync(cancellationToken: ct)).Value;

            return props.ContentLength;
        }

        /// <summary>
        /// Writes the blob first and then points the row at the new Subdirectory and FileName. A
        /// blob at the row's previous name is not deleted here.
        /// </summary>
        public virtual async Task<long> UploadExistingAsync(TKey IDAttachment, Stream stream, string FileName, string Subdirectory, CancellationToken cancellationToken = default)
        {
            long length = await WriteBlobAsync(Subdirectory, FileName, stream, cancellationToken);

            IAttachment<TKey>? attachment = await db.Attachment.FindAsync(IDAttachment);
            // This check runs only after the bytes are written, so an unknown key still leaves the
            // new blob in the container.
            if (attachment == null)
                throw new InvalidOperationException($"Attachment {IDAttachment} not found; the blob was written but the row could not be updated.");
            attachment.Directory = Subdirectory;
            attachment.FileName = FileName;
            await db.SaveChangesAsync();
            return length;
        }

        /// <summary>
        /// Returns false both when no row exists and when the row's blob is absent, and it never
        /// creates the container.
        /// </summary>
        public override async Task<bool> ExistsAsync(TKey IDAttachment)
        {
            IAttachment<TKey>? attachment = await db.Attachment.FindAsync(IDAttachment);
            if (attachment == null)
                return false;

            BlobContainerClient container = await GetContainerAsync(false);

            return await GetBlobClient(container, attachment.Directory!, attachment.FileName!).ExistsAsync();
        }

        public override async Task DeleteAsync(TKey IDAttachment)
        {
            // The row is removed and saved before the blob call, and the blob DeleteAsync throws
            // if the blob is already gone, after the row has been deleted.
            IAttachment<TKey> attachment = await db.Attachment.FindAsync(IDAttachment);
            db.Attachment.Remove(attachment);
            await db.SaveChangesAsync();

            BlobContainerClient container = await GetContainerAsync(false);

            await GetBlobClient(container, attachment.Directory!, attachment.FileName!).DeleteAsync();
        }

        /// <summary>
        /// Copies within the same container. Only IDAttachment is set on the result, unlike
        /// UploadAsync.
        /// </summary>
        public override async Task<UploadResult<TKey>> CopyAsync(TKey IDAttachmentSource, string DestinationFileName, string? DestinationSubdirectory)
        {
            var source = await db.Attachment.FindAsync(IDAttachmentSource);
            var container = await GetContainerAsync(false);

            BlobClient sourceBlob = GetBlobClient(container, source.Directory!, source.FileName!);

            // A null DestinationSubdirectory counts as whitespace in GetBlobClient, so the copy
            // lands at the container root.
            BlobClient destinationBlob = GetBlobClient(container, DestinationSubdirectory!, DestinationFileName);
            // As in UploadAsync, a destination name that another row's blob holds is not reused.
            if (await destinationBlob.ExistsAsync())
                destinationBlob = GetBlobClient(container, DestinationSubdirectory!, DestinationFileName = $"{Guid.NewGuid():N}-{DestinationFileName}");

            // Headers and non-empty metadata are copied from the source, so the copy is served
            // with the same content type, encoding and hash.
            BlobProperties properties = (await sourceBlob.GetPropertiesAsync()).Value;
            // IfNoneMatch = ETag.All makes the upload fail if any blob appears at the destination
            // name between the existence check and the write, rather than overwriting it.
            var uploadOptions = new BlobUploadOptions
            {
                HttpHeaders = new BlobHttpHeaders
                {
                    CacheControl = properties.CacheControl,
                    ContentDisposition = properties.ContentDisposition,
                    ContentEncoding = properties.ContentEncoding,
                    ContentHash = properties.ContentHash,
                    ContentLanguage = properties.ContentLanguage,
                    ContentType = properties.ContentType
                },
                Metadata = properties.Metadata != null && properties.Metadata.Count > 0 ? new Dictionary<string, string>(properties.Metadata) : null,
                Conditions = new BlobRequestConditions { IfNoneMatch = ETag.All }
            };

            // The source is streamed straight into the upload, and the using block disposes the
            // download once the upload completes.
            using (BlobDownloadStreamingResult download = (await sourceBlob.DownloadStreamingAsync()).Value)
            {
                await destinationBlob.UploadAsync(download.Content, uploadOptions);
            }

            // The new row copies the source's descriptive fields and SHA256 but gets no BlobId.
            var attachment = db.Attachment.New();
            attachment.FileName = DestinationFileName;
            attachment.Description = source.Description;
            attachment.AttachmentTypeCode = source.AttachmentTypeCode;
            attachment.Directory = DestinationSubdirectory;
            attachment.FileType = source.FileType;
            attachment.SHA256 = source.SHA256;
            attachment.AttachmentLocation = AttachmentLocation;

            db.Attachment.Add(attachment);
            await db.SaveChangesAsync();
            return new UploadResult<TKey> { IDAttachment = attachment.IDAttachment };
        }

        // --- Path-first API. ---

        public async Task<Stream?> DownloadByPathAsync(string path, CancellationToken cancellationToken = default)
        {
            // The path is used verbatim as the blob name, with no slash trimming and no row
            // lookup.
            BlobContainerClient container = await GetContainerAsync(false);
            BlobClient blob = container.GetBlobClient(path);
            // The caller receives the open content stream and is responsible for disposing it.
            return (await blob.DownloadStreamingAsync(cancellationToken: cancellationToken)).Value.Content;
        }

        /// <summary>
        /// Overwrite defaults to true, so an existing blob at the path is replaced unless false is
        /// passed.
        /// </summary>
        public async Task UploadByPathAsync(string path, Stream stream, bool overwrite = true, CancellationToken cancellationToken = default)
        {
            // The only path-first method that creates the container when it is missing.
            BlobContainerClient container = await GetContainerAsync(true);
            BlobClient blob = container.GetBlobClient(path);
            await blob.UploadAsync(stream, overwrite, cancellationToken);
        }

        public async Task<bool> ExistsByPathAsync(string path, CancellationToken cancellationToken = default)
        {
            BlobContainerClient container = await GetContainerAsync(false);
            return await container.GetBlobClient(path).ExistsAsync(cancellationToken);
        }

        public async Task DeleteByPrefixAsync(string prefix, CancellationToken cancellationToken = default)
        {
            BlobContainerClient container = await GetContainerAsync(false);
            // Listing is paged lazily and each blob is deleted one at a time. DeleteIfExists
            // tolerates blobs removed by someone else in the meantime, and no rows are changed.
            await foreach (BlobItem item in container.GetBlobsAsync(prefix: prefix, cancellationToken: cancellationToken))
            {
                await container.GetBlobClient(item.Name).DeleteIfExistsAsync(cancellationToken: cancellationToken);
            }
        }
    }
}
