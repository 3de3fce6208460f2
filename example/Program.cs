/*
 * The library's short example, playing its caller: for each file named on the command line, uploads
 * it, downloads it back by its id and prints the id, the storage key and the bytes read back.
 * S3_SERVICE_URL names the S3 endpoint; the rows go to attachments.db, a SQLite file.
 */
using Amazon.S3.Util;
using Microsoft.EntityFrameworkCore;
using Talrenia.Attachments;
using Talrenia.Attachments.Data;
using Talrenia.Attachments.Storage.S3;
using Talrenia.Common.Models;

const string bucket = "attachments";
// Empty keys leave the credentials to the SDK's own lookup.
var client = S3AttachmentClientFactory.Build(Environment.GetEnvironmentVariable("S3_SERVICE_URL") ?? "", "", true, "", "");
if (!await AmazonS3Util.DoesS3BucketExistV2Async(client, bucket)) await client.PutBucketAsync(bucket);

await using var db = new AttachmentsDbContext<int>(new DbContextOptionsBuilder().UseSqlite("Data Source=attachments.db").Options);
db.Database.EnsureCreated();
var attachments = new S3Attachments<int>(db, client, bucket, false, new AbstractAttachmentsOptions());

foreach (var path in args)
{
    UploadResult<int> result;
    await using (var file = File.OpenRead(path))
        result = await attachments.UploadAsync(file, Path.GetFileName(path), "example", new UploadOptions());

    await using var download = (await attachments.DownloadStreamingAsync(result.IDAttachment, false))!;
    var bytes = new MemoryStream();
    await download.CopyToAsync(bytes);
    var row = await db.Attachment.FindAsync(result.IDAttachment);
    Console.WriteLine($"{result.IDAttachment} {row!.StorageKey} {bytes.Length} bytes");
}
