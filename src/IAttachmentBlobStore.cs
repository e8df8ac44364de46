namespace Talrenia.Attachments.Common.Helpers
{
    /// <summary>
    /// Blobs addressed by their full path in the container, with no attachment row.
    /// </summary>
    public interface IAttachmentBlobStore
    {
        Task<Stream?> DownloadByPathAsync(string path, CancellationToken cancellationToken = default);

        Task UploadByPathAsync(string path, Stream stream, bool overwrite = true, CancellationToken cancellationToken = default);

        Task<bool> ExistsByPathAsync(string path, CancellationToken cancellationToken = default);

        Task DeleteByPrefixAsync(string prefix, CancellationToken cancellationToken = default);
    }
}
