/*
 * Settings shared by every attachment store: the preprocessors that run, in order, on each upload.
 */
namespace Talrenia.Attachments;

public class AbstractAttachmentsOptions
{
    public IList<IAttachmentPreprocessor> Preprocessors { get; } = new List<IAttachmentPreprocessor>();
}
