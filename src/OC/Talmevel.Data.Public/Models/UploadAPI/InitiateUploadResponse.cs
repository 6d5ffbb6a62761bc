using System.Collections.Generic;

namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>InitiateUpload response</summary>
    public class InitiateUploadResponse : UploadAPIResponse
    {
        /// <summary>Upload API id of the new upload</summary>
        public string UploadId { get; set; }

        /// <summary>Callback urls set, with actions 'PUT' and 'initiate-multipart-upload'</summary>
        public List<SignedUrl> SignedUrls { get; set; }
    }
}
