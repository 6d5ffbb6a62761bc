namespace Talmevel.Data.Public.Models
{
    /// <summary>Error built from a result error code and its data</summary>
    public class APIError
    {
        /// <summary>The error, with the result error code as Code and its data as Message</summary>
        public Error Error { get; set; }

        /// <summary>Constructor for the APIError</summary>
        /// <param name="resultErrorCode">Error code</param>
        /// <param name="resultErrorData">Error data</param>
        public APIError(string resultErrorCode, string resultErrorData)
        {
            // Both strings pass straight through with no check, so a null code or data stays null.
            Error = new Error { Code = resultErrorCode, Message = resultErrorData };
        }
    }
}
