/*
 * What an upload or a copy hands back: the new row's id and, for uploads, its BlobId and the
 * stored file name.
 */
namespace Talrenia.Common.Models;

public class UploadResult<TKey> where TKey : struct
{
    public TKey IDAttachment { get; set; }
    public string? BlobId { get; set; }
    public string? FileName { get; set; }
}
