namespace Talmevel.UploadApiClient
{
    using System;

    /// <summary>Exception thrown from the Upload API Client wrapper layer</summary>
    public class UploadAPIClientException : Exception
    {
        /// <summary>Constructor for the UploadAPIClientException</summary>
        public UploadAPIClientException(string message)
            : base(message)
        {
        }
    }

    /// <summary>Exception thrown for unauthorized uploads</summary>
    public class UploadAPIClientUnauthorizedException : Exception
    {
        /// <summary>Constructor for the UploadAPIClientUnauthorizedException</summary>
        public UploadAPIClientUnauthorizedException(string message)
            : base(message)
        {
        }
    }
}
