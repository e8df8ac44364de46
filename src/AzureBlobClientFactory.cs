/*
 * Builds BlobServiceClient instances either from a connection string or from a service URI plus
 * token credential. The connection-string path first asks LooksLikeUriWithoutSharedKey, which uses
 * ContainsSharedKeyAuth, whether the input is really a bare absolute http(s) URI carrying no key,
 * SAS or development-storage marker, and rejects it with an ArgumentException if so. Any other
 * input goes straight to the SDK constructor.
 */
using System;
using Azure.Core;
using Azure.Storage.Blobs;

namespace Talrenia.Attachments.Storage.AzureBlob
{
    internal static class AzureBlobClientFactory
    {
        private const string UriWithoutSharedKeyMessage = "A blob service URI cannot be used with the connection-string constructor because it does not include account-key credentials. Use the constructor that takes Uri and TokenCredential (for example DefaultAzureCredential) when storage account key access is disabled.";

        internal static BlobServiceClient FromConnectionString(string azureBlobConnectionString)
        {
            if (LooksLikeUriWithoutSharedKey(azureBlobConnectionString))
            {
                throw new ArgumentException(UriWithoutSharedKeyMessage, nameof(azureBlobConnectionString));
            }

            return new BlobServiceClient(azureBlobConnectionString);
        }

        internal static BlobServiceClient FromTokenCredential(Uri blobServiceUri, TokenCredential credential)
        {
            ArgumentNullException.ThrowIfNull(blobServiceUri);
            ArgumentNullException.ThrowIfNull(credential);

            return new BlobServiceClient(blobServiceUri, credential);
        }

        internal static bool LooksLikeUriWithoutSharedKey(string connectionString)
        {
            // Null or blank input is not flagged, so the BlobServiceClient constructor's own
            // validation reports it.
            if (string.IsNullOrWhiteSpace(connectionString))
            {
                return false;
            }

            var trimmed = connectionString.Trim();
            if (!trimmed.StartsWith("http://", StringComparison.OrdinalIgnoreCase) &&
                !trimmed.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (ContainsSharedKeyAuth(trimmed))
            {
                return false;
            }

            // Strings that start with a scheme but do not parse as an absolute URI return false
            // and fall through to the SDK constructor.
            return Uri.TryCreate(trimmed, UriKind.Absolute, out _);
        }

        internal static bool ContainsSharedKeyAuth(string value)
        {
            // Markers match anywhere in the string and ignore case.
            return value.Contains("AccountKey=", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("SharedAccessSignature=", StringComparison.OrdinalIgnoreCase) ||
                   value.Contains("UseDevelopmentStorage=", StringComparison.OrdinalIgnoreCase);
        }
    }
}
