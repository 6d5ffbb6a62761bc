using System.Net;

namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>Response of the content store</summary>
    /// <typeparam name="TResult">Type of the result</typeparam>
    public class ContentStoreResponse<TResult>
    {
        /// <summary>Status code returned in response</summary>
        public HttpStatusCode HttpStatusCode { get; set; }

        /// <summary>Error returned by the content store</summary>
        public Error Error { get; set; }

        /// <summary>Result returned by the content store</summary>
        public TResult Result { get; set; }

        /// <summary>Constructor for an empty ContentStoreResponse</summary>
        public ContentStoreResponse()
        {
        }

        /// <summary>Constructor for a ContentStoreResponse with a result</summary>
        public ContentStoreResponse(HttpStatusCode httpStatusCode, TResult result)
        {
            HttpStatusCode = httpStatusCode;
            // This constructor leaves Error null, so a null Error marks success.
            Result = result;
        }

        /// <summary>Constructor for a ContentStoreResponse with an error</summary>
        public ContentStoreResponse(HttpStatusCode httpStatusCode, Error error)
        {
            HttpStatusCode = httpStatusCode;
            // This constructor leaves Result at TResult's default, which is null for class
            // results, so callers check Error before Result.
            Error = error;
        }
    }
}
