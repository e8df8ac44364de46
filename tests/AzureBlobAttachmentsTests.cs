/*
 * Integration tests that run the Azure Blob attachment stores against a real or emulated storage
 * account, reached through a connection string. Each test uses its own container and a fresh
 * in-memory TestDb. The tests check results both through the store and by reading blobs directly
 * with the Azure SDK, so a wrong blob path or missing metadata shows up even when the store's own
 * reads agree with it. Together they cover connecting, uploading through preprocessors,
 * downloading with the placeholder, existence checks, deletion, copying, replacing an existing
 * upload, path-addressed blobs and the read-only legacy store.
 */
using System.Text;
using Azure;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Talrenia.Attachments.Common.Helpers;
using Talrenia.Attachments.Data;
using Talrenia.Common.Models;
using Xunit;

namespace Talrenia.Attachments.Storage.AzureBlob.Tests
{
    public class AzureBlobAttachmentsTests
    {
        /// <summary>
        /// The connection string falls back to the local storage emulator, the same default the
        /// example program uses.
        /// </summary>
        static readonly string ConnectionString = Environment.GetEnvironmentVariable("AZURE_STORAGE_CONNECTION_STRING") ?? "UseDevelopmentStorage=true";

        /// <summary>
        /// xUnit builds a new instance of the class for each test, so each test gets its own TestDb
        /// and in-memory database.
        /// </summary>
        readonly TestDb db = new TestDb();

        AzureBlobAttachments<int> Store(string container, AbstractAttachmentsOptions? options = null) =>
            new AzureBlobAttachments<int>(db, ConnectionString, container, options ?? new AbstractAttachmentsOptions());

        /// <summary>
        /// This client reads containers directly, bypassing the store, so each assertion checks
        /// what actually landed in storage.
        /// </summary>
        static BlobContainerClient Container(string name) => new BlobServiceClient(ConnectionString).GetBlobContainerClient(name);

        static MemoryStream Text(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

        static async Task<string> ReadAsync(Stream? stream)
        {
            using var reader = new StreamReader(stream!);
            return await reader.ReadToEndAsync();
        }

        static async Task<int> UploadAsync(AzureBlobAttachments<int> store, string text, string FileName, string Subdirectory) =>
            (await store.UploadAsync(Text(text), FileName, Subdirectory, new UploadOptions())).IDAttachment;

        class UpperCasePreprocessor : IAttachmentPreprocessor
        {
            public async Task<(Stream Stream, string FileName)> ProcessAsync(Stream stream, string FileName, UploadOptions options, CancellationToken cancellationToken)
            {
                using var reader = new StreamReader(stream, leaveOpen: true);
                return (Text((await reader.ReadToEndAsync(cancellationToken)).ToUpperInvariant()), "clean-" + FileName);
            }
        }

        [Fact]
        public async Task Connect_TakesTheConnectionStringAndRefusesABareServiceAddress()
        {
            // The first call only proves a connection-string store can query a blob that was never
            // uploaded and get false.
            Assert.False(await Store("connect").ExistsByPathAsync("missing.txt"));
            // A bare service address is rejected with an ArgumentException whose message mentions
            // TokenCredential. For the legacy store, this holds even when the address is padded
            // with spaces and ends in a slash.
            foreach (Action construct in new Action[] {
                () => new AzureBlobAttachments<int>(db, "https://account.blob.core.windows.net", "connect", new AbstractAttachmentsOptions()),
                () => new AzureBlobLegacyAttachments<int>(db, " https://account.blob.core.windows.net/ ", "connect", new AbstractAttachmentsOptions()) })
                Assert.Contains("TokenCredential", Assert.Throws<ArgumentException>(construct).Message);
        }

        [Fact]
        public async Task Upload_StoresThePreprocessedBytesAndAddsTheRow()
        {
            var options = new AbstractAttachmentsOptions();
            options.Preprocessors.Add(new UpperCasePreprocessor());
            using var source = Text("hello");
            var result = await Store("UploadTest", options).UploadAsync(source, "a.txt", "Docs", new UploadOptions());

            Assert.True(source.CanRead);
            // The store was given "UploadTest", yet the blob is read from "uploadtest". The blob's
            // path is Directory/FileName after preprocessing, not its BlobId.
            Assert.Equal("HELLO", await ReadAsync((await Container("uploadtest").GetBlobClient("Docs/clean-a.txt").DownloadStreamingAsync()).Value.Content));
            var row = db.Attachments.Find(result.IDAttachment)!;
            Assert.Equal(("clean-a.txt", "Docs", "AzureBlob"), (row.FileName, row.Directory, row.AttachmentLocation));
            // BlobId is expected to be a GUID string, kept apart from the path that the blob is
            // read from.
            Assert.True(Guid.TryParse(row.BlobId, out _));
            Assert.Equal((row.BlobId, row.FileName), (result.BlobId, result.FileName));

            // This second upload, through a fresh store instance, has the same name and directory.
            // It must not replace the first blob, so each row still reads back its own bytes.
            var store = Store("UploadTest", options);
            var second = await store.UploadAsync(Text("other"), "a.txt", "Docs", new UploadOptions());
            Assert.Equal(("HELLO", "OTHER"), (await ReadAsync(await store.DownloadStreamingAsync(result.IDAttachment, false)), await ReadAsync(await store.DownloadStreamingAsync(second.IDAttachment, false))));
        }

        [Fact]
        public async Task Download_ReturnsTheBytesOrThePlaceholderForAnUnknownId()
        {
            var store = Store("download");
            var id = await UploadAsync(store, "body", "b.txt", "");

            Assert.Equal("body", await ReadAsync(await store.DownloadStreamingAsync(id, false)));
            // Id 999 was never uploaded. With ShowPlaceholder true, the store returns the
            // placeholder instead of failing.
            using var placeholder = await store.DownloadStreamingAsync(999, true);
            var signature = new byte[8];
            placeholder!.ReadExactly(signature);
            // These eight bytes are the PNG file signature, which shows the stream is the
            // placeholder image and not blob content.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, signature);
            // Without the placeholder, an unknown id throws rather than returning null. This is
            // why ExistsAsync relies on its catch.
            await Assert.ThrowsAnyAsync<Exception>(() => store.DownloadStreamingAsync(999, false));
        }

        [Fact]
        public async Task Exists_AnswersForAnUploadAndAnUnknownId()
        {
            var store = Store("exists");
            var id = await UploadAsync(store, "x", "e.txt", "d");

            Assert.True(await store.ExistsAsync(id));
            // This goes through the throwing download above, so the base ExistsAsync turns the
            // exception into false.
            Assert.False(await store.ExistsAsync(999));
        }

        [Fact]
        public async Task Delete_RemovesRowAndBlob()
        {
            var store = Store("delete");
            var id = await UploadAsync(store, "x", "d.txt", "d");

            await store.DeleteAsync(id);
            Assert.Null(db.Attachments.Find(id));
            // The blob is checked by its Directory/FileName path, so both the row and the stored
            // bytes must be gone.
            Assert.False(await store.ExistsByPathAsync("d/d.txt"));
        }

        [Fact]
        public async Task Copy_KeepsBytesHeadersMetadataAndRowDetails()
        {
            var store = Store("copy");
            var id = await UploadAsync(store, "copied", "s.txt", "src");
            var source = db.Attachments.Find(id)!;
            (source.Description, source.AttachmentTypeCode, source.FileType, source.SHA256) = ("desc", "INV", "text", "abc");
            await db.SaveChangesAsync();
            var sourceBlob = Container("copy").GetBlobClient("src/s.txt");
            // The headers and metadata are set straight on the source blob, so the assertions at
            // 434 prove the copy keeps blob properties and not only bytes.
            await sourceBlob.SetHttpHeadersAsync(new BlobHttpHeaders { ContentType = "text/plain" });
            await sourceBlob.SetMetadataAsync(new Dictionary<string, string> { ["origin"] = "test" });

            var copy = db.Attachments.Find((await store.CopyAsync(id, "t.txt", "dst")).IDAttachment)!;

            var blob = Container("copy").GetBlobClient("dst/t.txt");
            BlobProperties properties = (await blob.GetPropertiesAsync()).Value;
            Assert.Equal("copied", await ReadAsync((await blob.DownloadStreamingAsync()).Value.Content));
            Assert.Equal(("text/plain", "test"), (properties.ContentType, properties.Metadata["origin"]));
            Assert.Equal(("t.txt", "dst", "desc", "INV", "text", "abc", "AzureBlob"),
                (copy.FileName, copy.Directory, copy.Description, copy.AttachmentTypeCode, copy.FileType, copy.SHA256, copy.AttachmentLocation));
            // A second copy to the same name and directory is expected to get a different file
            // name, so the first copy's blob survives.
            Assert.NotEqual("t.txt", db.Attachments.Find((await store.CopyAsync(id, "t.txt", "dst")).IDAttachment)!.FileName);
        }

        [Fact]
        public async Task UploadExisting_ReplacesTheBytesAndMovesTheRow()
        {
            var store = Store("existing");
            var id = await UploadAsync(store, "old", "o.txt", "a");

            // The expected 5 equals the UTF-8 byte length of "newer".
            Assert.Equal(5, await store.UploadExistingAsync(id, Text("newer"), "n.txt", "b"));
            var row = db.Attachments.Find(id)!;
            Assert.Equal(("n.txt", "b"), (row.FileName, row.Directory));
            Assert.Equal("newer", await ReadAsync(await store.DownloadStreamingAsync(id, false)));
            // Id 999 has no row, so the call throws InvalidOperationException. The next line
            // expects the blob b/x.txt to exist anyway.
            await Assert.ThrowsAsync<InvalidOperationException>(() => store.UploadExistingAsync(999, Text("orphan"), "x.txt", "b"));
            Assert.True(await store.ExistsByPathAsync("b/x.txt"));
        }

        [Fact]
        public async Task PathStore_UploadsReadsAndDeletesByNamePrefix()
        {
            IAttachmentBlobStore store = Store("paths");
            foreach (var path in new[] { "invoices/a.pdf", "inventory/b.pdf", "other/c.pdf" })
                await store.UploadByPathAsync(path, Text(path));

            Assert.True(await store.ExistsByPathAsync("invoices/a.pdf"));
            Assert.Equal("invoices/a.pdf", await ReadAsync(await store.DownloadByPathAsync("invoices/a.pdf")));
            // With overwrite false, uploading to a path that already exists surfaces the SDK's
            // RequestFailedException.
            await Assert.ThrowsAsync<RequestFailedException>(() => store.UploadByPathAsync("invoices/a.pdf", Text("again"), overwrite: false));
            // "inv" is a plain name prefix, not a directory. It matches both "invoices/" and
            // "inventory/" and leaves "other/" untouched.
            await store.DeleteByPrefixAsync("inv");
            Assert.False(await store.ExistsByPathAsync("invoices/a.pdf"));
            Assert.False(await store.ExistsByPathAsync("inventory/b.pdf"));
            Assert.True(await store.ExistsByPathAsync("other/c.pdf"));
        }

        [Fact]
        public async Task Legacy_ServesAndDeletesRowsByBlobIdAndIsReadOnly()
        {
            var container = Container("legacy");
            await container.CreateIfNotExistsAsync();
            // Legacy blobs sit at the container root, named by the row's BlobId, with no directory
            // or file name in the path.
            await container.GetBlobClient("blob-1").UploadAsync(Text("legacy"), overwrite: true);
            var tagged = new Attachment<int> { AttachmentLocation = "AzureBlobLegacy", BlobId = "blob-1" };
            var untagged = new Attachment<int> { BlobId = "blob-2" };
            var noBlobId = new Attachment<int> { AttachmentLocation = "AzureBlobLegacy" };
            db.Attachments.AddRange(tagged, untagged, noBlobId);
            await db.SaveChangesAsync();
            var legacy = new AzureBlobLegacyAttachments<int>(db, ConnectionString, "Legacy", new AbstractAttachmentsOptions());
            var modern = new Attachment<int> { AttachmentLocation = "AzureBlob", BlobId = "blob-3" };

            // The legacy store is expected to accept rows with no location as well as its own
            // "AzureBlobLegacy" tag, and to refuse rows tagged "AzureBlob", which the modern store
            // takes.
            Assert.Equal((true, true, false, true), (legacy.CanHandle(tagged), legacy.CanHandle(untagged), legacy.CanHandle(modern), Store("legacy").CanHandle(modern)));
            Assert.Equal("legacy", await ReadAsync(await legacy.DownloadStreamingAsync(tagged.IDAttachment, false)));
            Assert.True(await legacy.ExistsAsync(tagged.IDAttachment));

            await legacy.DeleteAsync(tagged.IDAttachment);
            Assert.Null(db.Attachments.Find(tagged.IDAttachment));
            Assert.False(await container.GetBlobClient("blob-1").ExistsAsync());
            Assert.False(await legacy.ExistsAsync(tagged.IDAttachment));
            // A row with no BlobId cannot be deleted. The call throws, and the row is left in the
            // database.
            await Assert.ThrowsAsync<InvalidOperationException>(() => legacy.DeleteAsync(noBlobId.IDAttachment));
            Assert.NotNull(db.Attachments.Find(noBlobId.IDAttachment));
            // The legacy store only serves and deletes existing rows. Upload and copy throw
            // NotSupportedException.
            await Assert.ThrowsAsync<NotSupportedException>(() => legacy.UploadAsync(Text("x"), "x.txt", "", new UploadOptions()));
            await Assert.ThrowsAsync<NotSupportedException>(() => legacy.CopyAsync(untagged.IDAttachment, "x.txt", ""));
        }
    }
}
