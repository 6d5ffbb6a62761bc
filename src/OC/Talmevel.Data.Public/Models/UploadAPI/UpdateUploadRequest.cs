namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>UpdateUpload request</summary>
    public class UpdateUploadRequest : UploadAPIRequest
    {
        /// <summary>Content store id of the multipart upload</summary>
        public string MultipartUploadId { get; set; }
    }
}
