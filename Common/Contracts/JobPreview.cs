/*
 * Holds a job preview encoded as a Base64 string.
 */
namespace Contracts
{
    public class JobPreview
    {
        public JobPreview(string previewBase64)
        {
            PreviewBase64 = previewBase64;
        }

        public string PreviewBase64 { get; }
    }
}
