namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>Content store result of uploading one part</summary>
    public class UploadMultiPartUploadResult
    {
        /// <summary>ETag of the part</summary>
        public string ETag { get; set; }

        /// <summary>Part number</summary>
        public int Index { get; set; }
    }
}
