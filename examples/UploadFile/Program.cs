/*
 * Uploads one local file and exits with code 1 as soon as a step returns an Error. It first
 * initiates an upload with the Upload API, then takes one of two paths. A file no larger than the
 * part size is sent with a single PUT. A larger file goes through the multipart steps: start it at
 * the content store, record that id with UpdateUpload, request one signed url per part, send each
 * slice, then complete with the collected part ETags. Both paths end by setting the status to
 * Completed.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Talmevel.Data.Public.Models;
using Talmevel.Data.Public.Models.UploadAPI;
using Talmevel.Shared;

namespace Talmevel.UploadApiClient.Examples
{
    /// <summary>Uploads a file through the Upload API client: UploadFile rootUrl filePath [partSizeInBytes]</summary>
    public static class Program
    {
        private static readonly ILogger Logger = LogManager.GetCurrentClassLogger();

        public static async Task Main(string[] args)
        {
            var rootUrl = args[0];
            var filePath = args[1];
            // The default part size is 5242880 bytes (5 MiB); long.Parse throws on a third
            // argument that is not a number.
            var partSize = args.Length > 2 ? long.Parse(args[2]) : 5242880;
            var fileLength = new FileInfo(filePath).Length;
            var cancellationToken = CancellationToken.None;
            // The cookie callback ignores its refresh flag and always returns the same cookie,
            // scoped to the host of rootUrl.
            var client = new UploadApiClient(rootUrl, (refresh, logger, token) => Task.FromResult(new Cookie("auth", "token", "/", new Uri(rootUrl).Host)), new FileManager(), TimeSpan.FromMinutes(5), TimeSpan.FromMinutes(1));

            var initiated = await client.InitiateUploadAsync(new InitiateUploadRequest { FileName = Path.GetFileName(filePath) }, Logger, cancellationToken);
            ExitOnError(initiated.Error);
            Console.WriteLine("UploadId: " + initiated.UploadId);

            // A file of exactly partSize bytes, or an empty file, takes the single PUT path.
            if (fileLength <= partSize)
            {
                // Single throws unless exactly one url has the PUT action.
                var written = await client.WriteToContentStoreAsync(initiated.SignedUrls.Single(url => url.Action == "PUT"), filePath, Logger, cancellationToken);
                Console.WriteLine("PUT: " + written.HttpStatusCode);
                ExitOnError(written.Error);
            }
            else
            {
                var contentStoreUpload = await client.InitiateMultiPartUploadToContentStoreAsync(initiated.SignedUrls.Single(url => url.Action == "initiate-multipart-upload"), Logger, cancellationToken);
                Console.WriteLine("Initiate multipart upload: " + contentStoreUpload.HttpStatusCode);
                ExitOnError(contentStoreUpload.Error);
                // The content store's multipart id is recorded against the Upload API upload
                // before the part urls are requested.
                var updated = await client.UpdateUploadAsync(new UpdateUploadRequest { UploadId = initiated.UploadId, MultipartUploadId = contentStoreUpload.Result.UploadId }, Logger, cancellationToken);
                ExitOnError(updated.Error);
                // Ceiling division. For example, 12,000,000 bytes with 5,242,880-byte parts gives
                // 17,242,879 / 5,242,880 = 3 parts.
                var partCount = (int)((fileLength + partSize - 1) / partSize);
                // These are the same flags the tests pass, where SignedUrls comes back with
                // exactly one url, the 'complete' one taken below.
                var signedUrls = await client.GetSignedUrlAsync(new SignedUrlsRequest { UploadId = initiated.UploadId, PartCount = partCount }, Logger, cancellationToken, false, true, false);
                ExitOnError(signedUrls.Error);

                var parts = new List<UploadMultiPartUploadResult>();
                foreach (var partUrl in signedUrls.UploadPartSignedUrls)
                {
                    // Part indexes start at 1. In the 12,000,000-byte example, part 3 starts at
                    // 10,485,760 and Math.Min limits it to the remaining 1,514,240 bytes.
                    var offset = (partUrl.Index - 1) * partSize;
                    var part = await client.UploadPartToContentStoreAsync(partUrl, filePath, offset, Math.Min(partSize, fileLength - offset), 81920, Logger, cancellationToken);
                    Console.WriteLine("Part " + partUrl.Index + ": " + part.HttpStatusCode + ", ETag " + part.Result?.ETag);
                    ExitOnError(part.Error);
                    // Each result carries its part number and ETag, which CompleteMultipartUpload
                    // writes as the Part elements of its XML.
                    parts.Add(part.Result);
                }

                var completed = await client.CompleteMultiPartUploadToContentStoreAsync(signedUrls.SignedUrls.Single(url => url.Action == "complete"), new CompleteMultipartUpload { Parts = parts }, Logger, cancellationToken);
                Console.WriteLine("Complete: " + completed.HttpStatusCode + ", ETag " + completed.Result?.ETag);
                ExitOnError(completed.Error);
            }

            // Both paths reach this line only after every earlier step returned no Error.
            var status = await client.SetStatusAsync(new SetStatusRequest { UploadId = initiated.UploadId, Status = "Completed" }, Logger, cancellationToken);
            ExitOnError(status.Error);
        }

        /// <summary>Print the error's Code and Message and exit non-zero, where there is an error</summary>
        private static void ExitOnError(Error error)
        {
            // A null Error means success; Environment.Exit stops the process, so no later step
            // runs on a missing result.
            if (error != null)
            {
                Console.WriteLine("Error " + error.Code + ": " + error.Message);
                Environment.Exit(1);
            }
        }
    }
}
