using NLog;
using Newtonsoft.Json;
using Talmevel.Data.Public.Models;
using Talmevel.Data.Public.Models.UploadAPI;
using Talmevel.Shared;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace Talmevel.UploadApiClient
{
    /// <summary>Upload API Client</summary> 
    public class UploadApiClient : IUploadApiClient
    {
        /// <summary>
        /// All content store calls share this client and send no cookie. Its Timeout is set in the
        /// constructor, before any request. HttpClient rejects Timeout changes once it has sent a
        /// request.
        /// </summary>
        private HttpClient ContentStoreHttpClient = new HttpClient();

        /// <summary>Host Name for Talmevel</summary>
        private string RootUrl { get; }

        /// <summary>Function that provides the authentication cookie</summary>
        private Func<bool, ILogger, CancellationToken, Task<Cookie>> GetAuthCookieFuncAsync { get; }

        /// <summary>File manager to read file contents</summary>
        private IFileManager FileManager { get; }

        /// <summary>Timeout value for REST calls</summary>
        private TimeSpan RequestTimeout { get; }

        /// <summary>
        /// Guards AuthTokenRefreshScheduled and LastRefreshAuthTokenTime, which are read and
        /// written together.
        /// </summary>
        private object RefreshAuthTokenLock { get; } = new object();
        private bool AuthTokenRefreshScheduled { get; set; }
        /// <summary>
        /// Starting at MinValue means the first scheduled refresh is never suppressed for any
        /// realistic period.
        /// </summary>
        private DateTime LastRefreshAuthTokenTime { get; set; } = DateTime.MinValue;
        private TimeSpan SuppressAuthTokenRefreshPeriod { get; }

        /// <summary>
        /// Responses with this status become a CouldNotProcessTryLater error whose data is
        /// "TooManyRequests", and their body is not deserialized.
        /// </summary>
        public static HttpStatusCode FrontendThrottleCode = HttpStatusCode.TooManyRequests;

        /// <summary>
        /// Constructor for Upload API Client
        /// </summary>
        /// <param name="rootUrl">The root login endpoint url, of the form: https://[rootUrl]/Talmevel/api/upload/* </param>
        /// <param name="getAuthCookieFuncAsync">Function that provides the authentication cookie</param>
        /// <param name="fileManager">File manager to read file contents</param>
        /// <param name="requestTimeout">Timeout for REST calls</param>
        /// <param name="suppressAuthTokenRefreshPeriod">Minimum time between auth token refreshes</param>
        public UploadApiClient(string rootUrl, Func<bool, ILogger, CancellationToken, Task<Cookie>> getAuthCookieFuncAsync, IFileManager fileManager, TimeSpan requestTimeout, TimeSpan suppressAuthTokenRefreshPeriod)
        {
            // Zero and infinite are rejected here. Other negative values are rejected by the
            // HttpClient.Timeout setter below with the same exception type.
            if (requestTimeout == TimeSpan.Zero || requestTimeout == Timeout.InfiniteTimeSpan)
            {
                throw new ArgumentOutOfRangeException("requestTimeout must be greater than 0 and less than infinite");
            }

            RootUrl = rootUrl;
            GetAuthCookieFuncAsync = getAuthCookieFuncAsync;
            FileManager = fileManager;
            RequestTimeout = requestTimeout;
            SuppressAuthTokenRefreshPeriod = suppressAuthTokenRefreshPeriod;
            ContentStoreHttpClient.Timeout = requestTimeout;
        }

        /// <summary>Set if auth token refresh should happen on the next request</summary>
        public void SetScheduleAuthTokenRefresh(bool scheduleRefresh)
        {
            // Taken so this write cannot land between the check and claim in
            // GetResponseFromUploadApiAsync.
            lock (RefreshAuthTokenLock)
            {
                AuthTokenRefreshScheduled = scheduleRefresh;
            }
        }

        /// <summary>InitiateUpload service request</summary>
        /// <param name="initiateUploadRequest">InitiateUploadRequest object</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>InitiateUpload Response object containing callback urls set</returns>
        public virtual async Task<InitiateUploadResponse> InitiateUploadAsync(InitiateUploadRequest initiateUploadRequest, ILogger logger, CancellationToken cancellationToken)
        {
            // Joined as RootUrl + "/" + this path, so the path has no leading slash.
            var uploadApiRelativePath = "Talmevel/api/upload/initiate";
            return await GetResponseFromUploadApiAsync<InitiateUploadRequest, InitiateUploadResponse>(uploadApiRelativePath, initiateUploadRequest, logger, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>UpdateUpload service request</summary>
        /// <param name="updateUploadRequest">UpdateUploadRequest</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>UpdateUploadResponse</returns>
        public virtual async Task<UpdateUploadResponse> UpdateUploadAsync(UpdateUploadRequest updateUploadRequest, ILogger logger, CancellationToken cancellationToken)
        {
            var uploadApiRelativePath = "Talmevel/api/upload/update";
            return await GetResponseFromUploadApiAsync<UpdateUploadRequest, UpdateUploadResponse>(uploadApiRelativePath, updateUploadRequest, logger, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Retrive signed urls service request</summary>
        /// <param name="signedUrlsRequest">SignedUrlsRequest</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param> 
        /// <param name="includeList">true if signed url with action 'list' be included</param>
        /// <param name="includeComplete">true if signed url with action 'comlpete' be included</param>
        /// <param name="includeAbort">true if signed url with action 'abort' be included</param>
        /// <returns>SignedUrlsResponse</returns>
        public virtual async Task<SignedUrlsResponse> GetSignedUrlAsync(SignedUrlsRequest signedUrlsRequest, ILogger logger, CancellationToken cancellationToken, bool includeList, bool includeComplete, bool includeAbort)
        {
            var queryParamList = new List<string>();
            if (includeList)
            {
                queryParamList.Add("list");
            }

            if (includeComplete)
            {
                queryParamList.Add("complete");
            }

            if (includeAbort)
            {
                queryParamList.Add("abort");
            }

            // Values are added in the order list, complete, abort. With list and abort the path
            // becomes "SignedUrls?include=list&include=abort". With none of them, the path ends in
            // a bare "?".
            var includeQueryParamString = string.Join("&", queryParamList.Select(include => "include=" + include));
            var uploadApiRelativePath = "Talmevel/api/upload/SignedUrls?" + includeQueryParamString;
            return await GetResponseFromUploadApiAsync<SignedUrlsRequest, SignedUrlsResponse>(uploadApiRelativePath, signedUrlsRequest, logger, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Set upload status service request</summary>
        /// <param name="setStatusRequest">SetStatusRequest</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>SetStatusResponse</returns>
        public virtual async Task<SetStatusResponse> SetStatusAsync(SetStatusRequest setStatusRequest, ILogger logger, CancellationToken cancellationToken)
        {
            var uploadApiRelativePath = "Talmevel/api/upload/status";
            return await GetResponseFromUploadApiAsync<SetStatusRequest, SetStatusResponse>(uploadApiRelativePath, setStatusRequest, logger, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Upload file and get content store response result</summary>
        /// <param name="signedUrl">Signed URL with 'PUT' action returned by Upload API</param>
        /// <param name="filePath">File path of media to upload</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>Content store response containing Etag</returns>
        public virtual async Task<ContentStoreResponse<WriteToContentStoreResponse>> WriteToContentStoreAsync(SignedUrl signedUrl, string filePath, ILogger logger, CancellationToken cancellationToken)
        {
            // FileShare.ReadWrite allows opening a file that another handle still has open for
            // writing. Only the status code is kept from the response.
            using (var fileStream = FileManager.GetFileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileOptions.Asynchronous))
            using (var content = new StreamContent(fileStream))
            {
                var putResponse = await ContentStoreHttpClient.PutAsync(signedUrl.Url, content, cancellationToken).ConfigureAwait(false);
                return new ContentStoreResponse<WriteToContentStoreResponse>(putResponse.StatusCode, new WriteToContentStoreResponse());
            }
        }

        /// <summary>Initiate upload and get content store response result</summary>
        /// <param name="signedUrl">Signed URL with 'initiate-multipart-upload' action returned by Upload API</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>Content store response containing UploadId</returns>
        public virtual async Task<ContentStoreResponse<InitiateMultipartUploadResult>> InitiateMultiPartUploadToContentStoreAsync(SignedUrl signedUrl, ILogger logger, CancellationToken cancellationToken)
        {
            // Sent with no body; the signed URL alone identifies the request.
            var postResponse = await ContentStoreHttpClient.PostAsync(signedUrl.Url, null, cancellationToken).ConfigureAwait(false);

            var xmlStream = await postResponse.Content.ReadAsStreamAsync().ConfigureAwait(false);

            return ParseContentStoreResponse<InitiateMultipartUploadResult>(xmlStream, postResponse.StatusCode, signedUrl.Url);
        }

        /// <summary>Upload chunk for a file and obtain the server response</summary>
        /// <param name="uploadPartSignedUrl">Signed URL with 'upload-part' action</param>
        /// <param name="filePath">File to upload</param>
        /// <param name="fileOffset">Start offset of chunk to upload</param>
        /// <param name="contentLengthInBytes">Length of chunk upload</param>
        /// <param name="uploadBufferSizeInBytes">Buffer size used to stream file</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>Content store response containing Etag</returns>
        public virtual async Task<ContentStoreResponse<UploadMultiPartUploadResult>> UploadPartToContentStoreAsync(UploadPartSignedUrl uploadPartSignedUrl, string filePath, long fileOffset, long contentLengthInBytes, int uploadBufferSizeInBytes, ILogger logger, CancellationToken cancellationToken)
        {
            HttpResponseMessage putResponse;

            using (var fileStream = FileManager.GetFileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, FileOptions.Asynchronous))
            using (var content = new UploadChunkContent(fileStream, fileOffset, contentLengthInBytes, uploadBufferSizeInBytes))
            {
                putResponse = await ContentStoreHttpClient.PutAsync(uploadPartSignedUrl.UploadPartUrl.Url, content, cancellationToken).ConfigureAwait(false);
            }

            var xmlStream = await putResponse.Content.ReadAsStreamAsync().ConfigureAwait(false);

            var uploadPartResult = ParseContentStoreResponse<UploadMultiPartUploadResult>(xmlStream, putResponse.StatusCode, uploadPartSignedUrl.UploadPartUrl.Url);

            // The ETag comes from the response header, not the body. It is paired with the part's
            // Index and replaces whatever the parse produced. This happens only when no Error was
            // parsed and the status is 2xx.
            if (uploadPartResult.Error == null && putResponse.IsSuccessStatusCode)
            {
                uploadPartResult.Result = new UploadMultiPartUploadResult { ETag = putResponse.Headers.ETag.Tag, Index = uploadPartSignedUrl.Index };
            }

            return uploadPartResult;
        }

        /// <summary>Complete upload and get content store response result</summary>
        /// <param name="signedUrl">Signed URL with 'complete' action</param>
        /// <param name="completeMultipartUpload">CompleteMultipartUpload content</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>Content store response containing Etag</returns>
        public virtual async Task<ContentStoreResponse<CompleteMultipartUploadResult>> CompleteMultiPartUploadToContentStoreAsync(SignedUrl signedUrl, CompleteMultipartUpload completeMultipartUpload, ILogger logger, CancellationToken cancellationToken)
        {
            // StringContent with no encoding argument sends UTF-8 with a text/plain media type.
            using (var content = new StringContent(completeMultipartUpload.GetXmlString()))
            {
                var postResponse = await ContentStoreHttpClient.PostAsync(signedUrl.Url, content, cancellationToken).ConfigureAwait(false);

                var xmlStream = await postResponse.Content.ReadAsStreamAsync().ConfigureAwait(false);

                return ParseContentStoreResponse<CompleteMultipartUploadResult>(xmlStream, postResponse.StatusCode, signedUrl.Url);
            }
        }

        /// <summary>Parses the response stream</summary>
        /// <typeparam name="TResult">Target type to parse the result to</typeparam>
        /// <param name="readOnceStream">Stream object containing the result</param> 
        /// <param name="httpStatusCode">Status code returned in response</param>
        /// <param name="requestUrl">Signed URL used for the call</param>
        /// <returns>Content store response containing result</returns>
        private ContentStoreResponse<TResult> ParseContentStoreResponse<TResult>(Stream readOnceStream, HttpStatusCode httpStatusCode, string requestUrl)
        {
            // The network stream can be read only once, but parsing may need up to three passes.
            // The body is therefore copied into memory and rewound before each attempt.
            using (var stream = new MemoryStream())
            {
                readOnceStream.CopyTo(stream);
                stream.Seek(0, SeekOrigin.Begin);

                var shouldHandleRootError = false;
                var shouldHandleErrorResponse = false;

                TResult result = default(TResult);

                // An empty body is not an error here. It yields a null Error, a default Result and
                // the status code.
                if (stream.Length > 0)
                {
                    try
                    {
                        // First attempt uses the S3 document namespace. It matches success results
                        // from the content store.
                        var serializer = new XmlSerializer(typeof(TResult), "http://s3.amazonaws.com/doc/2006-03-01/");
                        using (var reader = XmlReader.Create(stream))
                        {
                            result = (TResult)serializer.Deserialize(reader);
                        }
                    }
                    catch (Exception)
                    {
                        shouldHandleRootError = true;
                    }

                    if (shouldHandleRootError)
                    {
                        try
                        {
                            stream.Seek(0, SeekOrigin.Begin);
                            // Second attempt uses the service's own data contract namespace for
                            // the same result type.
                            var serializer = new XmlSerializer(typeof(TResult), "http://schemas.datacontract.org/2004/07/Talmevel.Data.Public.Models.UploadAPI");
                            using (var reader = XmlReader.Create(stream))
                            {
                                result = (TResult)serializer.Deserialize(reader);
                            }
                        }
                        catch (Exception)
                        {
                            shouldHandleErrorResponse = true;
                        }

                        // Inside this block shouldHandleRootError is already true, so this branch
                        // depends only on the second attempt failing.
                        if (shouldHandleRootError && shouldHandleErrorResponse)
                        {
                            try
                            {
                                stream.Seek(0, SeekOrigin.Begin);
                                // Last attempt reads the body as an Error with no namespace. This
                                // is the only path that returns a populated Error.
                                var serializer = new XmlSerializer(typeof(Error), "");
                                using (var reader = XmlReader.Create(stream))
                                {
                                    return new ContentStoreResponse<TResult>(httpStatusCode, (Error)serializer.Deserialize(reader));
                                }
                            }
                            catch (Exception)
                            {
                                // When no shape matches, the result is the same as for an empty
                                // body: no Error and a default Result. Callers then have only the
                                // status code to go on.
                                return new ContentStoreResponse<TResult>
                                {
                                    HttpStatusCode = httpStatusCode,
                                    Error = null,
                                    Result = default(TResult)
                                };
                            }
                        }
                    }

                    // The status code is passed through, not checked. A non-success response whose
                    // body parses as TResult comes back with a Result.
                    var response = new ContentStoreResponse<TResult>(httpStatusCode, result);
                    return response;
                }

                return new ContentStoreResponse<TResult>
                {
                    HttpStatusCode = httpStatusCode,
                    Error = null,
                    Result = default(TResult)
                };
            }
        }

        /// <summary>
        /// Make service call to the Upload API
        /// </summary>
        /// <typeparam name="TRequest">Type of service request class, should be a class inheriting from UploadAPIRequest</typeparam>
        /// <typeparam name="TResponse">Type of service response class, should be UploadAPIResponse</typeparam>
        /// <param name="uploadApiRelativePath">Service path relative to the host name to be appended</param>
        /// <param name="request">request body</param>
        /// <param name="logger">logger</param>
        /// <param name="cancellationToken">cancellation token to cancel server-call</param>
        /// <returns>TResponse object</returns>
        private async Task<TResponse> GetResponseFromUploadApiAsync<TRequest, TResponse>(string uploadApiRelativePath, TRequest request, ILogger logger, CancellationToken cancellationToken) where TResponse : UploadAPIResponse, new()
        {
            //convert request to JSON
            var jsonString = JsonConvert.SerializeObject(request);
            // UTF-8 JSON body. The same content object is used for the single POST below.
            var content = new StringContent(jsonString, Encoding.UTF8, "application/json");

            // A fresh cookie container and client per Upload API call keep the auth cookie out of
            // other requests and away from the shared content store client.
            var cookieContainer = new CookieContainer();
            using (var handler = new HttpClientHandler { CookieContainer = cookieContainer })
            using (var httpClient = new HttpClient(handler))
            {
                //use configured timeout
                httpClient.Timeout = RequestTimeout;

                //get auth cookie
                if (GetAuthCookieFuncAsync != null)
                {
                    var refreshAuthToken = false;
                    lock (RefreshAuthTokenLock)
                    {
                        var curTime = DateTime.Now;
                        if (AuthTokenRefreshScheduled)
                        {
                            // Check and claim happen together under the lock, so only one
                            // concurrent caller gets true. Example with a period of 5 minutes: a
                            // refresh at 10:00 makes a request at 10:03 pass false while the mark
                            // stays set. The first request after 10:05 then refreshes.
                            if (curTime - LastRefreshAuthTokenTime > SuppressAuthTokenRefreshPeriod)
                            {
                                logger.Info("Refreshing auth token");

                                LastRefreshAuthTokenTime = curTime;
                                refreshAuthToken = true;
                            }
                        }
                    }

                    // Awaited outside the lock because an await cannot sit inside a lock block.
                    // Other callers may fetch a cookie concurrently with refreshAuthToken false.
                    var authCookie = await GetAuthCookieFuncAsync(refreshAuthToken, logger, cancellationToken).ConfigureAwait(false);

                    if (refreshAuthToken)
                    {
                        // Only the caller that claimed the refresh clears the mark. This happens
                        // even when the returned cookie is null.
                        SetScheduleAuthTokenRefresh(false);
                    }

                    //add cookie to request
                    if (authCookie != null)
                    {
                        // With a null cookie the request is sent without authentication and may
                        // end in a 401.
                        cookieContainer.Add(authCookie);
                    }
                }

                var responseMessage = await httpClient.PostAsync(RootUrl + "/" + uploadApiRelativePath, content, cancellationToken).ConfigureAwait(false);

                // A 401 throws before the body is read, even if the request was throttled.
                VerifyRequestIsAuthorized(responseMessage);

                var responseBody = await responseMessage.Content.ReadAsStringAsync().ConfigureAwait(false);

                // Checked before the body so that a throttling body is never parsed as TResponse.
                if (responseMessage.StatusCode == FrontendThrottleCode)
                {
                    return new TResponse
                    {
                        Error = new APIError(resultErrorCode: UploadAPIErrorCode.CouldNotProcessTryLater.ToString(), resultErrorData: FrontendThrottleCode.ToString()).Error
                    };
                }

                // A non-empty body is deserialized whatever the status code, so error statuses
                // rely on the body carrying Error.
                if (!String.IsNullOrWhiteSpace(responseBody))
                {
                    var deserializedResponse = JsonConvert.DeserializeObject<TResponse>(responseBody);
                    return deserializedResponse;
                }
                else if(!responseMessage.IsSuccessStatusCode)
                {
                    return new TResponse
                    {
                        Error = new APIError(resultErrorCode: UploadAPIErrorCode.CouldNotProcessTryLater.ToString(), resultErrorData: responseMessage.StatusCode.ToString()).Error
                    };
                }
                else
                {
                    // An empty body with a success status cannot be turned into TResponse, so it
                    // is raised as an exception.
                    throw new UploadAPIClientException("Response content is empty");
                }
            }
        }

        /// <summary>Verify request is was authorized</summary>
        private void VerifyRequestIsAuthorized(HttpResponseMessage responseMessage)
        {
            // Only 401 is treated as unauthorized. A 403 continues to the normal body handling.
            if (responseMessage.StatusCode == HttpStatusCode.Unauthorized)
            {
                throw new UploadAPIClientUnauthorizedException("Un-Authorized request. Renew the oauthToken and ensure caller has authority upload");
            }
        }
    }
}
