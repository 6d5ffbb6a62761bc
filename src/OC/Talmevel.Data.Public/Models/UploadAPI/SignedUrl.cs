namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>Content store url signed for one action</summary>
    public class SignedUrl
    {
        /// <summary>Action the url is signed for</summary>
        public string Action { get; set; }

        /// <summary>Signed url</summary>
        public string Url { get; set; }
    }
}
