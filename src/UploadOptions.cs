namespace Talrenia.Common.Models
{
    /// <summary>
    /// Per-upload options, handed on to each preprocessor.
    /// </summary>
    public class UploadOptions
    {
    }
}
