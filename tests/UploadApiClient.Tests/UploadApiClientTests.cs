/*
 * Runs the client against the UploadApiStub, started on a free loopback port with a fresh
 * temporary store folder before each test and disposed, with the folder deleted, after it. The
 * success tests compare the object the stub stored under the UploadId with the random source file.
 * The cookie callback records each refresh flag it is asked with, which the scheduled-refresh test
 * checks. The failure tests also start bare listeners that answer every request with one fixed
 * status and body.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Talmevel.Data.Public.Models.UploadAPI;
using Talmevel.Shared;
using Xunit;

namespace Talmevel.UploadApiClient.Tests
{
    /// <summary>The client's jobs against the Upload API stand-in</summary>
    public class UploadApiClientTests : IAsyncLifetime
    {
        /// <summary>
        /// With a small part size, the multipart test needs only about 200 KB.
        /// </summary>
        private const int PartSize = 100000;
        private static readonly ILogger Logger = LogManager.CreateNullLogger();
        /// <summary>
        /// xUnit creates a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string storeFolder = Directory.CreateTempSubdirectory("upload-api-client-tests").FullName;
        private readonly List<bool> cookieRefreshes = new List<bool>();
        private WebApplication stub;
        private string rootUrl;

        public async Task InitializeAsync()
        {
            // Port 0 lets the system pick a free port; stub.Urls gives the bound address only
            // after StartAsync.
            stub = UploadApiStub.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--StoreFolder", storeFolder });
            await stub.StartAsync();
            rootUrl = stub.Urls.First();
        }

        public async Task DisposeAsync()
        {
            await stub.DisposeAsync();
            Directory.Delete(storeFolder, true);
        }

        [Fact]
        public async Task MultipartUploadStoresTheSource()
        {
            // 201,234 bytes make three parts: 100,000, 100,000 and 1,234.
            var length = 2 * PartSize + 1234;
            var source = WriteSource(length);
            var client = NewClient(rootUrl);

            var initiated = await client.InitiateUploadAsync(new InitiateUploadRequest { FileName = "source.bin" }, Logger, default);
            var contentStoreUpload = await client.InitiateMultiPartUploadToContentStoreAsync(initiated.SignedUrls.Single(url => url.Action == "initiate-multipart-upload"), Logger, default);
            var updated = await client.UpdateUploadAsync(new UpdateUploadRequest { UploadId = initiated.UploadId, MultipartUploadId = contentStoreUpload.Result.UploadId }, Logger, default);
            var signedUrls = await client.GetSignedUrlAsync(new SignedUrlsRequest { UploadId = initiated.UploadId, PartCount = 3 }, Logger, default, false, true, false);
            // This asks for 100,000 bytes at offset 200,000, where only 1,234 remain. The client's
            // request then fails with an HttpRequestException wrapping an EndOfStreamException,
            // and WaitAsync turns a hang into a failure after 10 seconds.
            var partPastTheSourceEnd = client.UploadPartToContentStoreAsync(signedUrls.UploadPartSignedUrls.Last(), source, 2 * PartSize, PartSize, 4096, Logger, default);
            var sourceEnded = await Assert.ThrowsAsync<HttpRequestException>(() => partPastTheSourceEnd.WaitAsync(TimeSpan.FromSeconds(10)));
            Assert.IsType<EndOfStreamException>(sourceEnded.InnerException);
            var parts = new List<UploadMultiPartUploadResult>();
            foreach (var partUrl in signedUrls.UploadPartSignedUrls)
            {
                var offset = (partUrl.Index - 1) * PartSize;
                // Part 3 is sent again with its real length of 1,234; the stub replaces whatever
                // it held for that number.
                var part = await client.UploadPartToContentStoreAsync(partUrl, source, offset, Math.Min(PartSize, length - offset), 4096, Logger, default);
                parts.Add(part.Result);
            }

            // With the flags false, true, false, SignedUrls holds one url, asserted below to be
            // 'complete'.
            var completed = await client.CompleteMultiPartUploadToContentStoreAsync(signedUrls.SignedUrls.Single(), new CompleteMultipartUpload { Parts = parts }, Logger, default);
            var status = await client.SetStatusAsync(new SetStatusRequest { UploadId = initiated.UploadId, Status = "Completed" }, Logger, default);

            Assert.Null(updated.Error);
            Assert.Equal("complete", signedUrls.SignedUrls.Single().Action);
            Assert.Equal(HttpStatusCode.OK, completed.HttpStatusCode);
            Assert.NotNull(completed.Result.ETag);
            Assert.Null(status.Error);
            // The stub names the stored object by the Upload API UploadId.
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(storeFolder, initiated.UploadId)));
        }

        [Fact]
        public async Task WriteToContentStoreStoresTheSource()
        {
            var source = WriteSource(5000);
            var client = NewClient(rootUrl);

            var initiated = await client.InitiateUploadAsync(new InitiateUploadRequest { FileName = "source.bin" }, Logger, default);
            var written = await client.WriteToContentStoreAsync(initiated.SignedUrls.Single(url => url.Action == "PUT"), source, Logger, default);

            Assert.Equal(HttpStatusCode.OK, written.HttpStatusCode);
            Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(Path.Combine(storeFolder, initiated.UploadId)));
        }

        [Fact]
        public async Task RequestWithoutCookieIsUnauthorized()
        {
            // With no cookie callback, the request carries no cookie; the stub answers 401, which
            // the client raises as UploadAPIClientUnauthorizedException.
            var client = new UploadApiClient(rootUrl, null, new FileManager(), TimeSpan.FromSeconds(30), TimeSpan.FromHours(1));

            await Assert.ThrowsAsync<UploadAPIClientUnauthorizedException>(() => client.InitiateUploadAsync(new InitiateUploadRequest(), Logger, default));
        }

        [Fact]
        public async Task ScheduledRefreshAsksForANewCookieOnceASuppressPeriod()
        {
            var client = NewClient(rootUrl);

            client.SetScheduleAuthTokenRefresh(true);
            await client.InitiateUploadAsync(new InitiateUploadRequest(), Logger, default);
            await client.InitiateUploadAsync(new InitiateUploadRequest(), Logger, default);
            client.SetScheduleAuthTokenRefresh(true);
            await client.InitiateUploadAsync(new InitiateUploadRequest(), Logger, default);

            // Each of the three requests asks for a cookie once. Only the first after scheduling
            // passes true, and scheduling again right after does not produce a second true.
            Assert.Equal(new[] { true, false, false }, cookieRefreshes);
        }

        [Fact]
        public async Task PartToUnknownUploadGivesTheContentStoreError()
        {
            var client = NewClient(rootUrl);
            var initiated = await client.InitiateUploadAsync(new InitiateUploadRequest { FileName = "source.bin" }, Logger, default);
            // UpdateUpload is never called, so the stub builds the part url with an empty uploadId
            // that matches no multipart upload.
            var signedUrls = await client.GetSignedUrlAsync(new SignedUrlsRequest { UploadId = initiated.UploadId, PartCount = 1 }, Logger, default, false, false, false);

            var part = await client.UploadPartToContentStoreAsync(signedUrls.UploadPartSignedUrls.Single(), WriteSource(10), 0, 10, 4096, Logger, default);

            // The content store's 404 and NoSuchUpload code come back in the response, with no
            // Result.
            Assert.Equal(HttpStatusCode.NotFound, part.HttpStatusCode);
            Assert.Equal("NoSuchUpload", part.Error.Code);
            Assert.Null(part.Result);
        }

        [Fact]
        public async Task UploadApiFailuresGiveTheResponseErrorOrThrow()
        {
            // The stub's 404 JSON Error for an unknown id is returned in the response rather than
            // thrown.
            var unknownUpload = await NewClient(rootUrl).SetStatusAsync(new SetStatusRequest { UploadId = "unknown", Status = "Completed" }, Logger, default);
            Assert.Equal("UploadNotFound", unknownUpload.Error.Code);
            Assert.NotNull(unknownUpload.Error.Message);

            await using (var throttling = await StartListenerAsync(429, "Too many requests"))
            {
                // A 429 from the server becomes the CouldNotProcessTryLater error code.
                var throttled = await NewClient(throttling.Urls.First()).UpdateUploadAsync(new UpdateUploadRequest(), Logger, default);
                Assert.Equal("CouldNotProcessTryLater", throttled.Error.Code);
            }

            await using (var answeringEmpty = await StartListenerAsync(200, ""))
            {
                // A 200 with an empty body has no response to read, and the client throws
                // UploadAPIClientException.
                await Assert.ThrowsAsync<UploadAPIClientException>(() => NewClient(answeringEmpty.Urls.First()).UpdateUploadAsync(new UpdateUploadRequest(), Logger, default));
            }
        }

        /// <summary>Client as a caller builds it, with a cookie for the stand-in's host</summary>
        private UploadApiClient NewClient(string root)
        {
            return new UploadApiClient(root, GetAuthCookieAsync, new FileManager(), TimeSpan.FromSeconds(30), TimeSpan.FromHours(1));
        }

        private Task<Cookie> GetAuthCookieAsync(bool refresh, ILogger logger, CancellationToken cancellationToken)
        {
            cookieRefreshes.Add(refresh);
            return Task.FromResult(new Cookie("auth", "token", "/", new Uri(rootUrl).Host));
        }

        private string WriteSource(int length)
        {
            var source = new byte[length];
            // Seeding with the length makes the bytes repeatable for a given length; every call
            // overwrites the same source.bin.
            new Random(length).NextBytes(source);
            var path = Path.Combine(storeFolder, "source.bin");
            File.WriteAllBytes(path, source);
            return path;
        }

        /// <summary>Listener answering every request with the status code and the body</summary>
        private static async Task<WebApplication> StartListenerAsync(int statusCode, string body)
        {
            // This listener has no cookie check, so the failure tests reach the fallback answer
            // directly.
            var listener = WebApplication.Create(new[] { "--urls", "http://127.0.0.1:0" });
            listener.MapFallback(context =>
            {
                context.Response.StatusCode = statusCode;
                return context.Response.WriteAsync(body);
            });
            await listener.StartAsync();
            return listener;
        }
    }
}
