namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>SignedUrls request</summary>
    public class SignedUrlsRequest : UploadAPIRequest
    {
        /// <summary>Number of parts to upload</summary>
        public int PartCount { get; set; }
    }
}
