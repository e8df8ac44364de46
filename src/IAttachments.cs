/*
 * The operations an attachment storage provider offers, each keyed by the attachment row's id.
 */
using Talrenia.Attachments.Data;
using Talrenia.Common.Models;

namespace Talrenia.Attachments.Common.Helpers
{
    public interface IAttachments<TKey>
    {
        string AttachmentLocation { get; }

        bool CanHandle(IAttachment<TKey> attachment);

        /// <summary>
        /// When ShowPlaceholder is true, callers may get the placeholder image instead of the
        /// attachment when it is unavailable.
        /// </summary>
        Task<Stream?> DownloadStreamingAsync(TKey IDAttachment, bool ShowPlaceholder);

        Task<UploadResult<TKey>> UploadAsync(Stream stream, string FileName, string Subdirectory, UploadOptions options, CancellationToken cancellationToken = default);

        Task<bool> ExistsAsync(TKey IDAttachment);

        Task DeleteAsync(TKey IDAttachment);

        Task<UploadResult<TKey>> CopyAsync(TKey IDAttachmentSource, string DestinationFileName, string? DestinationSubdirectory);
    }
}
