/*
 * The base of every attachment store: the operations by record that a store implements, the
 * preprocessor chain run on uploads and the placeholder image shown for an unavailable download.
 */
using Talrenia.Common.Models;

namespace Talrenia.Attachments;

public abstract class AbstractAttachments<TKey> where TKey : struct, IEquatable<TKey>
{
    private readonly AbstractAttachmentsOptions options;
    public abstract string AttachmentLocation { get; }

    protected AbstractAttachments(AbstractAttachmentsOptions options)
    {
        this.options = options;
    }

    public abstract Task<UploadResult<TKey>> UploadAsync(Stream stream, string FileName, string Subdirectory, UploadOptions options, CancellationToken cancellationToken = default);

    public abstract Task<Stream?> DownloadStreamingAsync(TKey IDAttachment, bool ShowPlaceholder);

    public abstract Task<bool> ExistsAsync(TKey IDAttachment);

    public abstract Task DeleteAsync(TKey IDAttachment);

    public abstract Task<UploadResult<TKey>> CopyAsync(TKey IDAttachmentSource, string DestinationFileName, string DestinationSubdirectory);

    /// <summary>
    /// Each preprocessor gets what the one before gave; with none, the caller's stream and name
    /// come back.
    /// </summary>
    protected async Task<(Stream Stream, string FileName)> ApplyPreprocessorsAsync(Stream stream, string fileName, UploadOptions options, CancellationToken cancellationToken)
    {
        foreach (var preprocessor in this.options.Preprocessors)
            (stream, fileName) = await preprocessor.ProcessAsync(stream, fileName, options, cancellationToken);
        return (stream, fileName);
    }

    /// <summary>
    /// A new stream of the embedded placeholder PNG at each call; the caller disposes it.
    /// </summary>
    protected static Stream UnavailableImageStreaming()
        => typeof(AbstractAttachments<TKey>).Assembly.GetManifestResourceStream("Talrenia.Attachments.Unavailable.png")!;
}
