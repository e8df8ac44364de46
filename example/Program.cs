// Uploads a file, checks it, copies it, downloads the copy and deletes the original, printing each result.
// Usage: dotnet run --project example -- FILE [SUBDIRECTORY]
using Microsoft.EntityFrameworkCore;
using Talrenia.Attachments.Common.Helpers;
using Talrenia.Attachments.Data;
using Talrenia.Attachments.Storage.AzureBlob;
using Talrenia.Common.EFCore;
using Talrenia.Common.Models;

// Without a file argument the program prints its usage and exits with code 1, before it opens a
// database or a storage connection.
if (args.Length == 0)
{
    Console.WriteLine("Usage: dotnet run --project example -- FILE [SUBDIRECTORY]");
    return 1;
}

// Only I/O, permission and bad-path errors are caught here, so each is reported as a plain message
// with exit code 1; any other exception still propagates.
FileStream file;
try
{
    file = File.OpenRead(args[0]);
}
catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
{
    Console.WriteLine($"Cannot read {args[0]}: {e.Message}");
    return 1;
}

using var db = new ExampleDb();
// This creates the SQLite schema when the database does not exist yet. It does not apply
// migrations.
db.Database.EnsureCreated();
// When the variable is unset, the program falls back to the local storage emulator's connection
// string.
var connectionString = Environment.GetEnvironmentVariable("AZURE_STORAGE_CONNECTION_STRING") ?? "UseDevelopmentStorage=true";
var attachments = new AzureBlobAttachments<int>(db, connectionString, "Attachments", new AbstractAttachmentsOptions());
var fileName = Path.GetFileName(args[0]);
// An empty subdirectory is passed when none is given, and it is never passed as null.
var subdirectory = args.Length > 1 ? args[1] : "";

UploadResult<int> uploaded;
// The file stream is disposed as soon as the upload returns. The upload does not wait for the
// program to end.
using (file)
    uploaded = await attachments.UploadAsync(file, fileName, subdirectory, new UploadOptions());
Console.WriteLine($"Uploaded {uploaded.FileName} as attachment {uploaded.IDAttachment} (blob id {uploaded.BlobId})");
Console.WriteLine($"Exists: {await attachments.ExistsAsync(uploaded.IDAttachment)}");

// The copy keeps the original's subdirectory and gets a "copy-of-" name. The copy's download below
// is what shows the bytes arrived.
var copy = await attachments.CopyAsync(uploaded.IDAttachment, "copy-of-" + fileName, subdirectory);
Console.WriteLine($"Copied to attachment {copy.IDAttachment}");
using (var content = new MemoryStream())
{
    // ShowPlaceholder is false, so a missing blob does not turn into the placeholder image and
    // inflate the byte count.
    using (var download = await attachments.DownloadStreamingAsync(copy.IDAttachment, false))
        await download!.CopyToAsync(content);
    Console.WriteLine($"Downloaded the copy: {content.Length} bytes");
}

// Only the original is deleted, so the copy and its row stay in storage and in attachments.db.
await attachments.DeleteAsync(uploaded.IDAttachment);
Console.WriteLine($"Deleted attachment {uploaded.IDAttachment}; exists: {await attachments.ExistsAsync(uploaded.IDAttachment)}");
return 0;

/// <summary>
/// The application's DbContext, over a SQLite file.
/// </summary>
class ExampleDb : DbContext, IAttachmentsDbContext<int>
{
    /// <summary>
    /// EF Core assigns this DbSet when the context is built. The null! only silences the nullable
    /// warning.
    /// </summary>
    public DbSet<Attachment<int>> Attachments { get; set; } = null!;

    /// <summary>
    /// Each read of this property wraps the same DbSet in a new adapter, so the attachments code
    /// sees it as a set of IAttachment rows.
    /// </summary>
    public IDbSet<IAttachment<int>> Attachment => new EFDbSet<IAttachment<int>, Attachment<int>>(Attachments);

    /// <summary>
    /// The database is a relative path, so attachments.db lands in the current working directory.
    /// </summary>
    protected override void OnConfiguring(DbContextOptionsBuilder options) => options.UseSqlite("Data Source=attachments.db");
}
