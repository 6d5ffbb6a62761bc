using NLog;
using Talmevel.Data.Public.Models.UploadAPI;
using System.Threading;
using System.Threading.Tasks;

namespace Talmevel.UploadApiClient
{
    /// <summary>Upload API Client</summary> 
    public interface IUploadApiClient
    {
        /// <summary>
        /// Marks that the next Upload API request should ask the auth cookie function for a
        /// refreshed cookie. The refresh is skipped if one happened within the suppression period
        /// given to the constructor. In that case the mark stays set and a later request does the
        /// refresh. The mark is cleared after a refresh is actually requested. Passing false
        /// cancels a pending refresh. Content store calls never read this mark, because they send
        /// no auth cookie.
        /// </summary>
        void SetScheduleAuthTokenRefresh(bool scheduleRefresh);

        /// <summary>InitiateUpload service request</summary>
        /// <param name="initiateUploadRequest">InitiateUploadRequest object</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>InitiateUpload Response object containing callback urls set</returns>
        Task<InitiateUploadResponse> InitiateUploadAsync(InitiateUploadRequest initiateUploadRequest, ILogger logger, CancellationToken cancellationToken);

        /// <summary>UpdateUpload service request</summary>
        /// <param name="updateUploadRequest">UpdateUploadRequest</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>UpdateUploadResponse</returns>
        Task<UpdateUploadResponse> UpdateUploadAsync(UpdateUploadRequest updateUploadRequest, ILogger logger, CancellationToken cancellationToken);

        /// <summary>Retrive signed urls service request</summary>
        /// <param name="signedUrlsRequest">SignedUrlsRequest</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param> 
        /// <param name="includeList">true if signed url with action 'list' be included</param>
        /// <param name="includeComplete">true if signed url with action 'comlpete' be included</param>
        /// <param name="includeAbort">true if signed url with action 'abort' be included</param>
        /// <returns>SignedUrlsResponse</returns>
        Task<SignedUrlsResponse> GetSignedUrlAsync(SignedUrlsRequest signedUrlsRequest, ILogger logger, CancellationToken cancellationToken, bool includeList, bool includeComplete, bool includeAbort);

        /// <summary>Set upload status service request</summary>
        /// <param name="setStatusRequest">SetStatusRequest</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>SetStatusResponse</returns>
        Task<SetStatusResponse> SetStatusAsync(SetStatusRequest setStatusRequest, ILogger logger, CancellationToken cancellationToken);

        /// <summary>Upload file and get content store response result</summary>
        /// <param name="signedUrl">Signed URL with 'PUT' action returned by Upload API</param>
        /// <param name="filePath">File path of media to upload</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>Content store response containing Etag</returns>
        Task<ContentStoreResponse<WriteToContentStoreResponse>> WriteToContentStoreAsync(SignedUrl signedUrl, string filePath, ILogger logger, CancellationToken cancellationToken);

        /// <summary>Initiate upload and get content store response result</summary>
        /// <param name="signedUrl">Signed URL with 'initiate-multipart-upload' action returned by Upload API</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>Content store response containing UploadId</returns>
        Task<ContentStoreResponse<InitiateMultipartUploadResult>> InitiateMultiPartUploadToContentStoreAsync(SignedUrl signedUrl, ILogger logger, CancellationToken cancellationToken);

        /// <summary>Upload chunk for a file and obtain the server response</summary>
        /// <param name="uploadPartSignedUrl">Signed URL with 'upload-part' action</param>
        /// <param name="filePath">File to upload</param>
        /// <param name="fileOffset">Start offset of chunk to upload</param>
        /// <param name="contentLengthInBytes">Length of chunk upload</param>
        /// <param name="uploadBufferSizeInBytes">Buffer size used to stream file</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>Content store response containing Etag</returns>
        Task<ContentStoreResponse<UploadMultiPartUploadResult>> UploadPartToContentStoreAsync(UploadPartSignedUrl uploadPartSignedUrl, string filePath, long fileOffset, long contentLengthInBytes, int uploadBufferSizeInBytes, ILogger logger, CancellationToken cancellationToken);

        /// <summary>Complete upload and get content store response result</summary>
        /// <param name="signedUrl">Signed URL with 'complete' action</param>
        /// <param name="completeMultipartUpload">CompleteMultipartUpload content</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>Content store response containing Etag</returns>
        Task<ContentStoreResponse<CompleteMultipartUploadResult>> CompleteMultiPartUploadToContentStoreAsync(SignedUrl signedUrl, CompleteMultipartUpload completeMultipartUpload, ILogger logger, CancellationToken cancellationToken);
    }
}
