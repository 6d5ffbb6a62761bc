namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>SetStatus request</summary>
    public class SetStatusRequest : UploadAPIRequest
    {
        /// <summary>Status of the upload</summary>
        public string Status { get; set; }
    }
}
