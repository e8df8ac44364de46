/*
 * Reports the row id, blob id and stored file name after an upload or copy.
 */
namespace Talrenia.Common.Models
{
    public class UploadResult<TKey>
    {
        public TKey IDAttachment { get; set; } = default!;
        public string? BlobId { get; set; }
        public string? FileName { get; set; }
    }
}
