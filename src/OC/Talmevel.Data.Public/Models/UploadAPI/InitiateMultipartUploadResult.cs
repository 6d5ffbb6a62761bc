namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>Content store result of initiating a multipart upload</summary>
    public class InitiateMultipartUploadResult
    {
        /// <summary>Content store id of the multipart upload</summary>
        public string UploadId { get; set; }
    }
}
