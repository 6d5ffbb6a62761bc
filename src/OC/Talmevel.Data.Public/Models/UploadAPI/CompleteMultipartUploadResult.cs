namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>Content store result of completing a multipart upload</summary>
    public class CompleteMultipartUploadResult
    {
        /// <summary>ETag of the object</summary>
        public string ETag { get; set; }
    }
}
