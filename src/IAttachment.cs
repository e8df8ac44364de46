/*
 * The shape of an attachment row as the providers and the application's DbContext see it.
 */
namespace Talrenia.Attachments.Data
{
    public interface IAttachment<TKey>
    {
        TKey IDAttachment { get; set; }
        string? FileName { get; set; }
        string? Directory { get; set; }
        /// <summary>
        /// Providers compare this value with their own AttachmentLocation in CanHandle.
        /// </summary>
        string? AttachmentLocation { get; set; }
        string? BlobId { get; set; }
        string? Description { get; set; }
        string? AttachmentTypeCode { get; set; }
        string? FileType { get; set; }
        string? SHA256 { get; set; }
    }
}
