namespace Talmevel.Data.Public.Models
{
    /// <summary>Error returned by the Upload API or the content store</summary>
    public class Error
    {
        /// <summary>Error code</summary>
        public string Code { get; set; }

        /// <summary>Error description</summary>
        public string Message { get; set; }
    }
}
