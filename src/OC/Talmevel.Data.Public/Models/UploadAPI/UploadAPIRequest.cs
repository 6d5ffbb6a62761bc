namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>Base of the Upload API requests</summary>
    public class UploadAPIRequest
    {
        /// <summary>Upload API id of the upload</summary>
        public string UploadId { get; set; }
    }
}
