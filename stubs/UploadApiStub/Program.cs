// Stand-in for the Talmevel Upload API, its sign-in (any auth cookie passes) and the S3 content store behind
// its signed URLs. It listens on the address given by --urls and writes each object it receives, named by its
// UploadId, under the folder given by --StoreFolder (a temporary folder when none is given).
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;
using Talmevel.Data.Public.Models;
using Talmevel.Data.Public.Models.UploadAPI;

namespace Talmevel.UploadApiStub
{
    /// <summary>Upload API and content store stand-in</summary>
    public static class Program
    {
        private const string S3Namespace = "http://s3.amazonaws.com/doc/2006-03-01/";

        /// <summary>An upload known to the Upload API</summary>
        private class Upload
        {
            public string MultipartUploadId { get; set; }
            public string Status { get; set; }
        }

        /// <summary>Start the stand-in and wait for it to stop</summary>
        public static void Main(string[] args)
        {
            Build(args).Run();
        }

        /// <summary>Build the stand-in from its command line</summary>
        public static WebApplication Build(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var storeFolder = app.Configuration["StoreFolder"] ?? Directory.CreateTempSubdirectory("upload-api-stub").FullName;
            Directory.CreateDirectory(storeFolder);
            var uploads = new ConcurrentDictionary<string, Upload>();
            var multipartUploads = new ConcurrentDictionary<string, ConcurrentDictionary<int, byte[]>>();

            app.Use(async (context, next) =>
            {
                if (context.Request.Path.StartsWithSegments("/Talmevel/api/upload") && context.Request.Cookies.Count == 0)
                {
                    context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                    return;
                }

                await next();
            });

            app.MapPost("/Talmevel/api/upload/initiate", (InitiateUploadRequest request, HttpRequest http) =>
            {
                var uploadId = Guid.NewGuid().ToString("N");
                uploads[uploadId] = new Upload();
                var objectUrl = ObjectUrl(http, uploadId);
                return Results.Json<object>(new InitiateUploadResponse
                {
                    UploadId = uploadId,
                    SignedUrls = new[] { new SignedUrl { Action = "PUT", Url = objectUrl }, new SignedUrl { Action = "initiate-multipart-upload", Url = objectUrl + "?uploads" } }.ToList()
                });
            });
            app.MapPost("/Talmevel/api/upload/update", (UpdateUploadRequest request) => Answer(uploads, request, upload =>
            {
                upload.MultipartUploadId = request.MultipartUploadId;
                return new UpdateUploadResponse();
            }));
            app.MapPost("/Talmevel/api/upload/SignedUrls", (SignedUrlsRequest request, HttpRequest http) => Answer(uploads, request, upload =>
            {
                var objectUrl = ObjectUrl(http, request.UploadId);
                return new SignedUrlsResponse
                {
                    UploadPartSignedUrls = Enumerable.Range(1, request.PartCount).Select(index => new UploadPartSignedUrl
                    {
                        Index = index,
                        UploadPartUrl = new SignedUrl { Action = "upload-part", Url = objectUrl + "?partNumber=" + index + "&uploadId=" + upload.MultipartUploadId }
                    }).ToList(),
                    SignedUrls = http.Query["include"].Select(action => new SignedUrl { Action = action, Url = objectUrl + "?uploadId=" + upload.MultipartUploadId }).ToList()
                };
            }));
            app.MapPost("/Talmevel/api/upload/status", (SetStatusRequest request) => Answer(uploads, request, upload =>
            {
                upload.Status = request.Status;
                return new SetStatusResponse();
            }));

            app.MapPut("/store/{key}", async (string key, HttpRequest http) =>
            {
                var body = new MemoryStream();
                await http.Body.CopyToAsync(body);
                var content = body.ToArray();
                if (!http.Query.ContainsKey("partNumber"))
                {
                    await File.WriteAllBytesAsync(Path.Combine(storeFolder, key), content);
                }
                else if (multipartUploads.TryGetValue(http.Query["uploadId"].ToString(), out var parts))
                {
                    // Any integer part number is kept, unlike S3, which accepts only part numbers
                    // 1 to 10,000.
                    parts[int.Parse(http.Query["partNumber"])] = content;
                }
                else
                {
                    return S3Error(StatusCodes.Status404NotFound, "NoSuchUpload", "The specified upload does not exist.");
                }

                http.HttpContext.Response.Headers.ETag = ETag(content);
                return Results.Ok();
            });
            app.MapPost("/store/{key}", async (string key, HttpRequest http) =>
            {
                if (http.Query.ContainsKey("uploads"))
                {
                    var multipartUploadId = Guid.NewGuid().ToString("N");
                    multipartUploads[multipartUploadId] = new ConcurrentDictionary<int, byte[]>();
                    return Xml(new InitiateMultipartUploadResult { UploadId = multipartUploadId }, S3Namespace, StatusCodes.Status200OK);
                }

                var uploadId = http.Query["uploadId"].ToString();
                if (!multipartUploads.TryGetValue(uploadId, out var parts))
                {
                    return S3Error(StatusCodes.Status404NotFound, "NoSuchUpload", "The specified upload does not exist.");
                }

                var completeMultipartUpload = await XDocument.LoadAsync(http.Body, LoadOptions.None, http.HttpContext.RequestAborted);
                // Listed parts are sorted here, and no minimum part size is checked. S3 differs:
                // it answers InvalidPartOrder when parts are not in ascending order and
                // EntityTooSmall when a part other than the last is under 5 MB.
                var listedParts = completeMultipartUpload.Root.Elements("Part")
                    .Select(part => (Number: (int)part.Element("PartNumber"), ETag: (string)part.Element("ETag")))
                    .OrderBy(part => part.Number).ToList();
                if (listedParts.Any(part => !parts.TryGetValue(part.Number, out var bytes) || ETag(bytes) != part.ETag))
                {
                    return S3Error(StatusCodes.Status400BadRequest, "InvalidPart", "One or more of the specified parts could not be found.");
                }

                var joined = new MemoryStream();
                listedParts.ForEach(part => joined.Write(parts[part.Number]));
                var content = joined.ToArray();
                await File.WriteAllBytesAsync(Path.Combine(storeFolder, key), content);
                multipartUploads.TryRemove(uploadId, out _);
                // The ETag is the MD5 of the whole joined content, unlike S3, whose multipart ETag
                // is built from the parts' MD5s and ends with a dash and the part count.
                return Xml(new CompleteMultipartUploadResult { ETag = ETag(content) }, S3Namespace, StatusCodes.Status200OK);
            });
            return app;
        }

        /// <summary>Answer an Upload API request for a known upload, or its Error for an unknown one</summary>
        private static IResult Answer(ConcurrentDictionary<string, Upload> uploads, UploadAPIRequest request, Func<Upload, UploadAPIResponse> answer)
        {
            if (request.UploadId == null || !uploads.TryGetValue(request.UploadId, out var upload))
            {
                var error = new Error { Code = "UploadNotFound", Message = "No upload has the id " + request.UploadId };
                return Results.Json<object>(new UploadAPIResponse { Error = error }, statusCode: StatusCodes.Status404NotFound);
            }

            return Results.Json<object>(answer(upload));
        }

        /// <summary>Content store url of an object</summary>
        private static string ObjectUrl(HttpRequest http, string key)
        {
            // These urls carry no signature and none is checked, unlike S3, which rejects a
            // presigned request whose signature is missing or wrong.
            return http.Scheme + "://" + http.Host + "/store/" + key;
        }

        /// <summary>Quoted MD5 of the content, as S3 answers it</summary>
        private static string ETag(byte[] content)
        {
            return "\"" + Convert.ToHexStringLower(MD5.HashData(content)) + "\"";
        }

        /// <summary>S3 error, with no namespace</summary>
        private static IResult S3Error(int statusCode, string code, string message)
        {
            return Xml(new Error { Code = code, Message = message }, "", statusCode);
        }

        /// <summary>XML answer in the given namespace</summary>
        private static IResult Xml<T>(T value, string xmlNamespace, int statusCode)
        {
            var text = new StringWriter();
            using (var writer = XmlWriter.Create(text, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(typeof(T), xmlNamespace).Serialize(writer, value);
            }

            return Results.Text(text.ToString(), "application/xml", null, statusCode);
        }
    }
}
