namespace Talrenia.Attachments.Common.Helpers
{
    public class AbstractAttachmentsOptions
    {
        /// <summary>
        /// Run in order on every upload.
        /// </summary>
        public IList<IAttachmentPreprocessor> Preprocessors { get; } = new List<IAttachmentPreprocessor>();
    }
}
