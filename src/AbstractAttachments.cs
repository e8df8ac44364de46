/*
 * A base class that attachment storage providers derive from to implement IAttachments. Subclasses
 * supply the location tag, download, upload, delete and copy. The base class adds matching of rows
 * by location, an existence check built on the subclass's download, and the pipeline of
 * preprocessors that uploads run through. It also opens the placeholder image stream returned for
 * unavailable attachments.
 */
using Talrenia.Attachments.Data;
using Talrenia.Common.Models;

namespace Talrenia.Attachments.Common.Helpers
{
    public abstract class AbstractAttachments<TKey> : IAttachments<TKey>
    {
        private readonly AbstractAttachmentsOptions options;

        protected AbstractAttachments(AbstractAttachmentsOptions options)
        {
            // The options object is held by reference. Preprocessors added to its list after
            // construction still run on later uploads.
            this.options = options;
        }

        /// <summary>
        /// Stamped on the rows a provider creates, and matched by <see cref="CanHandle"/>.
        /// </summary>
        public abstract string AttachmentLocation { get; }

        /// <summary>
        /// This is an ordinal string comparison. A row with a null location matches no provider
        /// whose tag is non-null.
        /// </summary>
        public virtual bool CanHandle(IAttachment<TKey> attachment) => attachment.AttachmentLocation == AttachmentLocation;

        public abstract Task<Stream?> DownloadStreamingAsync(TKey IDAttachment, bool ShowPlaceholder);

        public abstract Task<UploadResult<TKey>> UploadAsync(Stream stream, string FileName, string Subdirectory, UploadOptions options, CancellationToken cancellationToken = default);

        public virtual async Task<bool> ExistsAsync(TKey IDAttachment)
        {
            // Exists when the download opens without the placeholder.
            try
            {
                using Stream? stream = await DownloadStreamingAsync(IDAttachment, false);
                // The stream is disposed on leaving this block, so only its opening is checked and
                // no bytes are read.
                return stream != null;
            }
            catch
            {
                // Every exception counts as missing. A provider that throws for an unknown id,
                // rather than returning null, still makes this method return false.
                return false;
            }
        }

        public abstract Task DeleteAsync(TKey IDAttachment);

        public abstract Task<UploadResult<TKey>> CopyAsync(TKey IDAttachmentSource, string DestinationFileName, string? DestinationSubdirectory);

        protected async Task<(Stream Stream, string FileName)> ApplyPreprocessorsAsync(Stream stream, string FileName, UploadOptions options, CancellationToken cancellationToken)
        {
            // Each preprocessor gets the stream and name that the previous one returned, so list
            // order decides the result. With an empty list the inputs come back unchanged.
            foreach (IAttachmentPreprocessor preprocessor in this.options.Preprocessors)
                (stream, FileName) = await preprocessor.ProcessAsync(stream, FileName, options, cancellationToken);
            return (stream, FileName);
        }

        /// <summary>
        /// A fresh read-only stream over the placeholder image.
        /// </summary>
        protected Stream UnavailableImageStreaming() =>
            typeof(AbstractAttachments<TKey>).Assembly.GetManifestResourceStream("Unavailable.png")!;
    }
}
