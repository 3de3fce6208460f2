/*
 * One attachment's row: where its object lives and what is known of its file.
 */
namespace Talrenia.Attachments.Data;

public interface IAttachment<TKey> where TKey : struct, IEquatable<TKey>
{
    TKey IDAttachment { get; }
    string FileName { get; set; }
    string? Directory { get; set; }
    string AttachmentLocation { get; set; }
    string? StorageKey { get; set; }
    string? BlobId { get; set; }
    string? Description { get; set; }
    string? AttachmentTypeCode { get; set; }
    string? FileType { get; set; }
    string? SHA256 { get; set; }
}
