namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>InitiateUpload request</summary>
    public class InitiateUploadRequest : UploadAPIRequest
    {
        /// <summary>Name of the file to upload</summary>
        public string FileName { get; set; }
    }
}
