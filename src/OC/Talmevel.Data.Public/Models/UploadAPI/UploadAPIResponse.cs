namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>Base of the Upload API responses</summary>
    public class UploadAPIResponse
    {
        /// <summary>Error of the request, null on success</summary>
        public Error Error { get; set; }
    }
}
