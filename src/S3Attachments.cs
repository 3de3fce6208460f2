/*
 * Keeps attachment files as objects in a single bucket and one database row per attachment.
 * Operations by record find the row, resolve its object key and call the protected virtual object
 * methods. Operations by path skip the database and use the path directly as the key. Uploads and
 * copies write the object before adding the row, while deletes save the row removal before
 * deleting the object.
 */
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Transfer;
using Microsoft.EntityFrameworkCore;
using Talrenia.Attachments.Common.Helpers;
using Talrenia.Attachments.Data;
using Talrenia.Common.Models;

namespace Talrenia.Attachments.Storage.S3;

public class S3Attachments<TKey> : AbstractAttachments<TKey>, IAttachmentBlobStore where TKey : struct, IEquatable<TKey>
{
    private readonly IAttachmentsDbContext<TKey> db;
    private readonly IAmazonS3 client;
    private readonly string bucket;
    /// <summary>
    /// When true, WriteObjectAsync raises the multipart threshold to long.MaxValue, so every upload
    /// goes out as one request.
    /// </summary>
    private readonly bool forceSinglePartUpload;
    /// <summary>
    /// Stamped on every row this class creates.
    /// </summary>
    public override string AttachmentLocation { get; } = "AwsS3";

    public S3Attachments(IAttachmentsDbContext<TKey> db, IAmazonS3 client, string bucket, bool forceSinglePartUpload, AbstractAttachmentsOptions options) : base(options)
    {
        this.db = db;
        this.client = client;
        this.bucket = bucket;
        this.forceSinglePartUpload = forceSinglePartUpload;
    }

    public override async Task<UploadResult<TKey>> UploadAsync(Stream stream, string FileName, string Subdirectory, UploadOptions options, CancellationToken cancellationToken = default)
    {
        // Preprocessors may hand back a different stream. The finally block disposes only that
        // stream and leaves the caller's stream open.
        var (processedStream, processedFileName) = await ApplyPreprocessorsAsync(stream, FileName, options, cancellationToken);
        try
        {
            // For example, Subdirectory "/docs/2/" with file "a.pdf" gives "docs/2/a.pdf", and an
            // empty Subdirectory gives "a.pdf".
            var key = CombineKey(Subdirectory, processedFileName);
            // The object is written first, so a failed write throws before any row is added.
            await WriteObjectAsync(key, processedStream, cancellationToken);

            var attachment = db.Attachment.New();
            attachment.FileName = processedFileName;
            attachment.Directory = Subdirectory;
            attachment.AttachmentLocation = AttachmentLocation;
            attachment.StorageKey = key;
            // A random GUID string that does not depend on the key.
            attachment.BlobId = Guid.NewGuid().ToString();

            db.Attachment.Add(attachment);
            await db.SaveChangesAsync();
            return new UploadResult<TKey>
            {
                IDAttachment = attachment.IDAttachment,
                BlobId = attachment.BlobId,
                FileName = attachment.FileName
            };
        }
        finally
        {
            if (!ReferenceEquals(processedStream, stream)) await processedStream.DisposeAsync();
        }
    }

    /// <summary>
    /// Every failure is caught here, including a missing row, a missing object or a transport
    /// error. With ShowPlaceholder the caller gets the placeholder stream; otherwise the exception
    /// is rethrown.
    /// </summary>
    public override async Task<Stream?> DownloadStreamingAsync(TKey IDAttachment, bool ShowPlaceholder)
    {
        try
        {
            var attachment = await db.Attachment.FindAsync(IDAttachment)
                ?? throw new FileNotFoundException($"Attachment {IDAttachment} not found.");
            return await ReadObjectAsync(ResolveKey(attachment), CancellationToken.None);
        }
        catch
        {
            if (ShowPlaceholder) return UnavailableImageStreaming();
            throw;
        }
    }

    /// <summary>
    /// A missing row gives false, and a 404 on the object also gives false. Any other S3 error
    /// propagates.
    /// </summary>
    public override async Task<bool> ExistsAsync(TKey IDAttachment)
    {
        var attachment = await db.Attachment.FindAsync(IDAttachment);
        if (attachment == null) return false;

        return await ObjectExistsAsync(ResolveKey(attachment), CancellationToken.None);
    }

    /// <summary>
    /// A missing row throws before anything changes. The key is resolved before the row is removed,
    /// then the removal is saved, and the object is deleted last.
    /// </summary>
    public override async Task DeleteAsync(TKey IDAttachment)
    {
        var attachment = await db.Attachment.FindAsync(IDAttachment)
            ?? throw new FileNotFoundException($"Attachment {IDAttachment} not found.");
        var key = ResolveKey(attachment);

        db.Attachment.Remove(attachment);
        await db.SaveChangesAsync();
        await DeleteObjectAsync(key, CancellationToken.None);
    }

    /// <summary>
    /// The object is copied server-side within the same bucket. The new row takes its description,
    /// type code, file type and SHA256 from the source, but gets no BlobId, and only IDAttachment
    /// is returned.
    /// </summary>
    public override async Task<UploadResult<TKey>> CopyAsync(TKey IDAttachmentSource, string DestinationFileName, string DestinationSubdirectory)
    {
        var source = await db.Attachment.FindAsync(IDAttachmentSource)
            ?? throw new FileNotFoundException($"Attachment {IDAttachmentSource} not found.");
        var destinationKey = CombineKey(DestinationSubdirectory, DestinationFileName);
        await CopyObjectAsync(ResolveKey(source), destinationKey, CancellationToken.None);

        var destination = db.Attachment.New();
        destination.FileName = DestinationFileName;
        destination.Description = source.Description;
        destination.AttachmentTypeCode = source.AttachmentTypeCode;
        destination.Directory = DestinationSubdirectory;
        destination.FileType = source.FileType;
        destination.SHA256 = source.SHA256;
        destination.AttachmentLocation = AttachmentLocation;
        destination.StorageKey = destinationKey;

        db.Attachment.Add(destination);
        await db.SaveChangesAsync();

        return new UploadResult<TKey>
        {
            IDAttachment = destination.IDAttachment,
        };
    }

    /// <summary>
    /// The path is used verbatim as the key, with no slash trimming.
    /// </summary>
    public Task<Stream> DownloadByPathAsync(string path, CancellationToken cancellationToken = default)
        => ReadObjectAsync(path, cancellationToken);

    public async Task UploadByPathAsync(string path, Stream stream, bool overwrite = true, CancellationToken cancellationToken = default)
    {
        // With overwrite false, the existence check and the write are two separate requests.
        if (!overwrite && await ObjectExistsAsync(path, cancellationToken))
            throw new IOException($"An object already exists at '{path}' and overwrite is false.");

        await WriteObjectAsync(path, stream, cancellationToken);
    }

    public Task<bool> ExistsByPathAsync(string path, CancellationToken cancellationToken = default)
        => ObjectExistsAsync(path, cancellationToken);

    /// <summary>
    /// All keys are listed first, then deleted one by one. The first failed delete stops the loop
    /// and leaves the remaining keys in place.
    /// </summary>
    public async Task DeleteByPrefixAsync(string prefix, CancellationToken cancellationToken = default)
    {
        foreach (var key in await ListKeysAsync(prefix, cancellationToken))
            await DeleteObjectAsync(key, cancellationToken);
    }

    protected virtual async Task WriteObjectAsync(string key, Stream stream, CancellationToken ct)
    {
        // AutoCloseStream false leaves the stream open after the upload, so its caller still owns
        // it.
        var request = new TransferUtilityUploadRequest { BucketName = bucket, Key = key, InputStream = stream, AutoCloseStream = false };
        var transfer = forceSinglePartUpload
            ? new TransferUtility(client, new TransferUtilityConfig { MinSizeBeforePartUpload = long.MaxValue })
            : new TransferUtility(client);
        // A new TransferUtility is created for each upload and disposed afterwards.
        try { await transfer.UploadAsync(request, ct); }
        finally { transfer.Dispose(); }
    }

    protected virtual async Task<Stream> ReadObjectAsync(string key, CancellationToken ct)
    {
        var request = new GetObjectRequest { BucketName = bucket, Key = key };
        // Costs an extra metadata request and throws if the object is missing. For example, a
        // length of 1000 gives ByteRange(0, 999). A length of 0 sets no range, because 0..-1 is
        // not a valid range.
        var contentLength = await GetObjectLengthAsync(key, ct);
        if (contentLength > 0) request.ByteRange = new ByteRange(0, contentLength - 1);

        var response = await client.GetObjectAsync(request, ct);
        // The returned stream is backed by the HTTP response, so the caller owns it and should
        // dispose it.
        return response.ResponseStream;
    }

    protected virtual async Task<bool> ObjectExistsAsync(string key, CancellationToken ct)
    {
        // Only a 404 maps to false; every other status code is rethrown.
        try { await client.GetObjectMetadataAsync(new GetObjectMetadataRequest { BucketName = bucket, Key = key }, ct); return true; }
        catch (AmazonS3Exception ex) when (ex.StatusCode == System.Net.HttpStatusCode.NotFound) { return false; }
    }

    protected virtual Task DeleteObjectAsync(string key, CancellationToken ct)
        => client.DeleteObjectAsync(new DeleteObjectRequest { BucketName = bucket, Key = key }, ct);

    protected virtual Task CopyObjectAsync(string sourceKey, string destinationKey, CancellationToken ct)
        => client.CopyObjectAsync(new CopyObjectRequest { SourceBucket = bucket, SourceKey = sourceKey, DestinationBucket = bucket, DestinationKey = destinationKey }, ct);

    /// <summary>
    /// Pages through the listing with continuation tokens. IsTruncated is nullable, so only an
    /// explicit true requests another page.
    /// </summary>
    protected virtual async Task<IReadOnlyList<string>> ListKeysAsync(string prefix, CancellationToken ct)
    {
        var keys = new List<string>();
        string? continuationToken = null;
        do
        {
            var response = await client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket, Prefix = prefix, ContinuationToken = continuationToken }, ct);
            keys.AddRange(response.S3Objects?.Select(o => o.Key) ?? []);
            continuationToken = response.IsTruncated == true ? response.NextContinuationToken : null;
        } while (continuationToken != null);

        return keys;
    }

    private async Task<long> GetObjectLengthAsync(string key, CancellationToken ct)
    {
        var response = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest { BucketName = bucket, Key = key }, ct);
        return response.Headers.ContentLength;
    }

    /// <summary>
    /// Rows without a StorageKey fall back to Directory and FileName; for example, "img" and
    /// "x.png" give "img/x.png".
    /// </summary>
    private static string ResolveKey(IAttachment<TKey> attachment)
        => string.IsNullOrWhiteSpace(attachment.StorageKey) ? CombineKey(attachment.Directory, attachment.FileName) : attachment.StorageKey;

    private static string CombineKey(string? prefix, string fileName)
    {
        var trimmedPrefix = (prefix ?? string.Empty).Trim('/');
        // Only slashes at the ends of the prefix are trimmed, never in fileName. For example,
        // prefix "a/" with file "/b" gives "a//b". A null fileName with an empty prefix yields an
        // empty key.
        return trimmedPrefix.Length == 0 ? fileName ?? string.Empty : $"{trimmedPrefix}/{fileName}";
    }
}
