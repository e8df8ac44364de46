using Talrenia.Common.Models;

namespace Talrenia.Attachments.Common.Helpers
{
    /// <summary>
    /// Runs on every upload; returns the stream and file name to store, which may be a new stream
    /// and a cleaned name.
    /// </summary>
    public interface IAttachmentPreprocessor
    {
        Task<(Stream Stream, string FileName)> ProcessAsync(Stream stream, string FileName, UploadOptions options, CancellationToken cancellationToken);
    }
}
