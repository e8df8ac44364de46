/*
 * The EF Core entity behind IAttachment, one row per stored attachment. It records where the blob
 * lives and its descriptive fields.
 */
using System.ComponentModel.DataAnnotations;

namespace Talrenia.Attachments.Data
{
    /// <summary>
    /// The attachment row as EF Core stores it.
    /// </summary>
    public class Attachment<TKey> : IAttachment<TKey>
    {
        /// <summary>
        /// With an int key, EF Core generates the value on insert by convention, so new rows need
        /// no id set.
        /// </summary>
        [Key]
        public TKey IDAttachment { get; set; } = default!;
        public string? FileName { get; set; }
        public string? Directory { get; set; }
        public string? AttachmentLocation { get; set; }
        public string? BlobId { get; set; }
        public string? Description { get; set; }
        public string? AttachmentTypeCode { get; set; }
        public string? FileType { get; set; }
        public string? SHA256 { get; set; }
    }
}
