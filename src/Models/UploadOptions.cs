/*
 * The caller's options for one upload, handed unchanged to each preprocessor.
 */
namespace Talrenia.Common.Models;

public class UploadOptions
{
}
