/*
 * The entity behind IAttachment: one row per attachment, keyed by IDAttachment.
 */
namespace Talrenia.Attachments.Data;

public class Attachment<TKey> : IAttachment<TKey> where TKey : struct, IEquatable<TKey>
{
    public TKey IDAttachment { get; set; }
    public string FileName { get; set; } = string.Empty;
    public string? Directory { get; set; }
    /// <summary>
    /// Rows written by the S3 store hold "AwsS3" here.
    /// </summary>
    public string AttachmentLocation { get; set; } = string.Empty;
    /// <summary>
    /// May stay null; a download then uses Directory and FileName, so "img" and "x.png" read the
    /// object at img/x.png.
    /// </summary>
    public string? StorageKey { get; set; }
    public string? BlobId { get; set; }
    public string? Description { get; set; }
    public string? AttachmentTypeCode { get; set; }
    public string? FileType { get; set; }
    public string? SHA256 { get; set; }
}
