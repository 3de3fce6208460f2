/*
 * Written by the library's caller: gets the stream and file name of an upload and gives back the
 * ones to store, either of which may be new.
 */
using Talrenia.Common.Models;

namespace Talrenia.Attachments;

public interface IAttachmentPreprocessor
{
    Task<(Stream Stream, string FileName)> ProcessAsync(Stream stream, string fileName, UploadOptions options, CancellationToken cancellationToken);
}
