/*
 * Operations by path: the path is the object's key, and no database row is read or written.
 */
namespace Talrenia.Attachments;

public interface IAttachmentBlobStore
{
    Task<Stream> DownloadByPathAsync(string path, CancellationToken cancellationToken = default);
    Task UploadByPathAsync(string path, Stream stream, bool overwrite = true, CancellationToken cancellationToken = default);
    Task<bool> ExistsByPathAsync(string path, CancellationToken cancellationToken = default);
    Task DeleteByPrefixAsync(string prefix, CancellationToken cancellationToken = default);
}
