/*
 * The library's jobs as its caller joins them: the client from S3AttachmentClientFactory on
 * S3_SERVICE_URL (moto, started by scripts/with-s3), a new bucket and the library's own EF Core
 * context over in-memory SQLite for each test. One short test a job, then the branches.
 */
using System.Text;
using Amazon;
using Amazon.S3;
using Amazon.S3.Model;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Talrenia.Attachments.Data;
using Talrenia.Attachments.Storage.S3;
using Talrenia.Common.Models;

namespace Talrenia.Attachments.Tests;

public class S3AttachmentsTests : IAsyncLifetime
{
    /// <summary>
    /// Read once for the class; without the variable the type cannot initialize, and every test
    /// fails with this message inside its error.
    /// </summary>
    private static readonly string ServiceUrl = Environment.GetEnvironmentVariable("S3_SERVICE_URL")
        ?? throw new InvalidOperationException("Run the tests through scripts/with-s3.");
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own bucket: "t" plus 32
    /// lowercase hex digits makes a valid S3 bucket name.
    /// </summary>
    private readonly string bucket = "t" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Fixed keys for the local endpoint, where the example leaves them empty.
    /// </summary>
    private readonly IAmazonS3 client = S3AttachmentClientFactory.Build(ServiceUrl, "", true, "test", "test");
    /// <summary>
    /// An in-memory SQLite database lives only while a connection to it is open, so this one is
    /// opened here and handed to EF Core, which keeps using it for the whole test.
    /// </summary>
    private readonly SqliteConnection connection = new("Data Source=:memory:");
    private readonly AttachmentsDbContext<int> db;
    /// <summary>
    /// Kept as a field because the store reads its preprocessor list at each upload, so a test can
    /// add to it after the store is built.
    /// </summary>
    private readonly AbstractAttachmentsOptions options = new();
    private readonly S3Attachments<int> attachments;

    public S3AttachmentsTests()
    {
        connection.Open();
        db = new AttachmentsDbContext<int>(new DbContextOptionsBuilder().UseSqlite(connection).Options);
        db.Database.EnsureCreated();
        attachments = new S3Attachments<int>(db, client, bucket, false, options);
    }

    /// <summary>
    /// Runs after the constructor and before the test, so every test starts with an empty bucket.
    /// </summary>
    public Task InitializeAsync() => client.PutBucketAsync(bucket);

    /// <summary>
    /// The context goes first; closing the connection then drops the in-memory database.
    /// </summary>
    public async Task DisposeAsync()
    {
        await db.DisposeAsync();
        await connection.DisposeAsync();
    }

    [Fact]
    public void BuildKeepsTheServiceUrlAndPathStyleElseTheRegion()
    {
        var config = (AmazonS3Config)client.Config;
        Assert.StartsWith(ServiceUrl, config.ServiceURL);
        Assert.True(config.ForcePathStyle);
        // With no service URL, an empty region gives us-east-1 and a named one is used as given.
        Assert.Equal(RegionEndpoint.USEast1, S3AttachmentClientFactory.Build("", "", true, "", "").Config.RegionEndpoint);
        Assert.Equal(RegionEndpoint.EUWest1, S3AttachmentClientFactory.Build("", "eu-west-1", true, "", "").Config.RegionEndpoint);
    }

    [Fact]
    public async Task UploadStoresWhatThePreprocessorGaveAndItsRow()
    {
        options.Preprocessors.Add(new ToPdf());
        var original = Bytes("raw");
        // The leading and trailing slashes of "/docs/2/" are dropped, and the name is the one the
        // preprocessor returned, so the key is docs/2/a.pdf.
        var result = await attachments.UploadAsync(original, "a.txt", "/docs/2/", new UploadOptions());

        // The upload leaves the caller's stream open, even though the preprocessor replaced it.
        Assert.True(original.CanRead);
        Assert.Equal("converted", await Get("docs/2/a.pdf"));
        var row = await db.Attachment.AsNoTracking().SingleAsync();
        // The row records the stored key and name, not the caller's "a.txt".
        Assert.Equal((result.IDAttachment, "docs/2/a.pdf", "AwsS3", "a.pdf"), (row.IDAttachment, row.StorageKey, row.AttachmentLocation, row.FileName));
        Assert.False(string.IsNullOrEmpty(row.BlobId));
    }

    [Fact]
    public async Task DownloadByRecordGivesTheBytes()
        => Assert.Equal("hello", await Text(await attachments.DownloadStreamingAsync((await Upload("hello")).IDAttachment, false)));

    [Fact]
    public async Task ExistsByRecord() => Assert.True(await attachments.ExistsAsync((await Upload("x")).IDAttachment));

    [Fact]
    public async Task DeleteByRecordRemovesTheRowAndTheObject()
    {
        await attachments.DeleteAsync((await Upload("x")).IDAttachment);
        Assert.Empty(await db.Attachment.AsNoTracking().ToListAsync());
        Assert.Empty(await Keys());
    }

    [Fact]
    public async Task CopyCopiesTheObjectAndTheSourceDetails()
    {
        var id = (await Upload("body")).IDAttachment;
        // The tracked entity is changed and saved, so the copy can only get these values by
        // reading them from the source row.
        var source = (await db.Attachment.FindAsync(id))!;
        (source.Description, source.AttachmentTypeCode, source.FileType, source.SHA256) = ("d", "t", "f", "s");
        await db.SaveChangesAsync();

        var copy = await attachments.CopyAsync(id, "b.txt", "copies");
        Assert.Equal("body", await Text(await attachments.DownloadStreamingAsync(copy.IDAttachment, false)));
        // AsNoTracking reads from the database rather than returning an instance the context
        // already tracks.
        var row = await db.Attachment.AsNoTracking().SingleAsync(a => a.IDAttachment == copy.IDAttachment);
        Assert.Equal(("copies/b.txt", "d", "t", "f", "s"), (row.StorageKey, row.Description, row.AttachmentTypeCode, row.FileType, row.SHA256));
    }

    [Fact]
    public async Task DownloadByPath()
    {
        await Put("p/a", "abc");
        Assert.Equal("abc", await Text(await attachments.DownloadByPathAsync("p/a")));
    }

    [Fact]
    public async Task UploadByPath()
    {
        await attachments.UploadByPathAsync("p/a", Bytes("abc"));
        Assert.Equal("abc", await Get("p/a"));
    }

    [Fact]
    public async Task ExistsByPath()
    {
        Assert.False(await attachments.ExistsByPathAsync("p/a"));
        await Put("p/a", "abc");
        Assert.True(await attachments.ExistsByPathAsync("p/a"));
    }

    [Fact]
    public async Task DeleteByPrefixDeletesOnlyTheKeysUnderIt()
    {
        foreach (var key in new[] { "p/1", "p/2", "q/1" }) await Put(key, "x");
        await attachments.DeleteByPrefixAsync("p/");
        // "q/1" must survive, which shows the delete stops at the prefix.
        Assert.Equal("q/1", Assert.Single(await Keys()));
    }

    [Fact]
    public async Task DownloadOfAMissingRowGivesThePlaceholderOrThrows()
    {
        // 404 is an id no row has; with the placeholder asked for, the embedded PNG comes back,
        // and bytes 1 to 3 of a PNG signature are "PNG".
        var head = new byte[4];
        (await attachments.DownloadStreamingAsync(404, true))!.ReadExactly(head);
        Assert.Equal("PNG", Encoding.ASCII.GetString(head, 1, 3));
        // Without the placeholder, a missing row throws instead.
        await Assert.ThrowsAsync<FileNotFoundException>(() => attachments.DownloadStreamingAsync(404, false));
    }

    [Fact]
    public async Task ExistsByRecordIsFalseForAMissingRowOrObject()
    {
        Assert.False(await attachments.ExistsAsync(404));
        var id = (await Upload("x")).IDAttachment;
        // The Upload helper always stores at docs/a.txt, so this leaves the row without its
        // object.
        await client.DeleteObjectAsync(bucket, "docs/a.txt");
        Assert.False(await attachments.ExistsAsync(id));
    }

    [Fact]
    public async Task DeleteByRecordOfAMissingRowThrowsAndChangesNothing()
    {
        await Upload("x");
        // The throw comes before any change, so the existing row and object stay.
        await Assert.ThrowsAsync<FileNotFoundException>(() => attachments.DeleteAsync(404));
        Assert.Single(await db.Attachment.AsNoTracking().ToListAsync());
        Assert.Single(await Keys());
    }

    [Fact]
    public async Task ARowWithoutStorageKeyResolvesItFromDirectoryAndFileName()
    {
        // Written straight to the context, without StorageKey, as a row from elsewhere might be.
        db.Attachment.Add(new Attachment<int> { IDAttachment = 7, Directory = "img", FileName = "x.png", AttachmentLocation = "AwsS3" });
        await db.SaveChangesAsync();
        await Put("img/x.png", "png");
        Assert.Equal("png", await Text(await attachments.DownloadStreamingAsync(7, false)));
    }

    [Fact]
    public async Task UploadByPathWithoutOverwriteLeavesAnExistingObject()
    {
        await Put("p/a", "old");
        // With overwrite false, an existing key throws IOException, and the old body is kept.
        await Assert.ThrowsAsync<IOException>(() => attachments.UploadByPathAsync("p/a", Bytes("new"), false));
        Assert.Equal("old", await Get("p/a"));
    }

    /// <summary>
    /// Passes as long as nothing throws when the prefix matches no key.
    /// </summary>
    [Fact]
    public Task DeleteByPrefixOfAnEmptyPrefixReturns() => attachments.DeleteByPrefixAsync("nothing/");

    private class ToPdf : IAttachmentPreprocessor
    {
        /// <summary>
        /// Ignores the input stream and returns new bytes with the extension changed, so "a.txt"
        /// becomes "a.pdf".
        /// </summary>
        public Task<(Stream Stream, string FileName)> ProcessAsync(Stream stream, string fileName, UploadOptions options, CancellationToken cancellationToken)
            => Task.FromResult<(Stream, string)>((Bytes("converted"), Path.ChangeExtension(fileName, ".pdf")));
    }

    /// <summary>
    /// Every call uses the same name and subdirectory, so the key is always docs/a.txt.
    /// </summary>
    private Task<UploadResult<int>> Upload(string text) => attachments.UploadAsync(Bytes(text), "a.txt", "docs", new UploadOptions());

    private Task Put(string key, string text) => client.PutObjectAsync(new PutObjectRequest { BucketName = bucket, Key = key, ContentBody = text });

    private async Task<string> Get(string key) => await Text((await client.GetObjectAsync(bucket, key)).ResponseStream);

    /// <summary>
    /// When the listing has no object list, `?? []` gives an empty list.
    /// </summary>
    private async Task<List<string>> Keys()
        => (await client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = bucket })).S3Objects?.Select(o => o.Key).ToList() ?? [];

    private static MemoryStream Bytes(string text) => new(Encoding.UTF8.GetBytes(text));

    private static async Task<string> Text(Stream? stream)
    {
        // Disposing the reader also disposes the stream it reads.
        using var reader = new StreamReader(stream!);
        return await reader.ReadToEndAsync();
    }
}
