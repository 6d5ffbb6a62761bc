namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>Signed url of one part of a multipart upload</summary>
    public class UploadPartSignedUrl
    {
        /// <summary>Part number</summary>
        public int Index { get; set; }

        /// <summary>Signed url with action 'upload-part'</summary>
        public SignedUrl UploadPartUrl { get; set; }
    }
}
