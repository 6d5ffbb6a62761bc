using System.Collections.Generic;

namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>SignedUrls response</summary>
    public class SignedUrlsResponse : UploadAPIResponse
    {
        /// <summary>Signed urls of the parts</summary>
        public List<UploadPartSignedUrl> UploadPartSignedUrls { get; set; }

        /// <summary>Signed urls with the actions 'list', 'complete' and 'abort' that were included</summary>
        public List<SignedUrl> SignedUrls { get; set; }
    }
}
