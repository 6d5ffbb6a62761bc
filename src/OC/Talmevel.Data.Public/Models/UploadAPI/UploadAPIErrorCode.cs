namespace Talmevel.Data.Public.Models.UploadAPI
{
    /// <summary>Error codes of the Upload API</summary>
    public enum UploadAPIErrorCode
    {
        /// <summary>The request could not be processed now, try again later</summary>
        CouldNotProcessTryLater
    }
}
