using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace Talmevel.UploadApiClient
{
    /// <summary>UploadChunkContent Stream Content</summary>
    public class UploadChunkContent : HttpContent
    {
        /// <summary>Input Stream where Content is sourced</summary>
        private System.IO.Stream InputStream { get; }

        /// <summary>Offset where the chunk of content begins</summary>
        private long Offset { get; }

        /// <summary>Length of content being written</summary>
        private long ContentLength { get; }

        /// <summary>Stream Buffer Size in bytes for writing to the buffer</summary>
        private int UploadBufferSize { get; }

        /// <summary>
        /// Constructor for the UploadChunkContent
        /// </summary>
        /// <param name="stream">Stream of content to post</param>
        /// <param name="offset">starting index of the content from stream</param>
        /// <param name="contentLength">length of bytes to read in bytes</param>
        /// <param name="uploadBufferSize">buffer size to write to stream</param>
        public UploadChunkContent(System.IO.Stream stream, long offset, long contentLength, int uploadBufferSize)
                    : base()
        {
            InputStream = stream;
            Offset = offset;
            ContentLength = contentLength;
            UploadBufferSize = uploadBufferSize;
        }

        /// <summary>Serialize the chunk of content to stream</summary>
        /// <param name="stream">Upload stream</param>
        /// <param name="context">Transport context</param>
        /// <returns></returns>
        protected override async Task SerializeToStreamAsync(System.IO.Stream stream, TransportContext context)
        {
            this.Headers.ContentLength = ContentLength;
            // Seeking on every serialization makes each send start at Offset, not wherever an
            // earlier read stopped. The stream must therefore support seeking.
            InputStream.Seek(this.Offset, System.IO.SeekOrigin.Begin);

            byte[] contentBuffer = new byte[UploadBufferSize];

            int totalBytesLeftToWrite = (int)ContentLength;

            // Both loops run at least once. A ContentLength of zero asks for zero bytes, reads 0
            // and throws EndOfStreamException.
            do
            {
                var currentBytesLeftToRead = Math.Min(UploadBufferSize, totalBytesLeftToWrite);
                var totalBytesReadInContentBuffer = 0;

                // ReadAsync may return fewer bytes than asked, so reads repeat until the buffer
                // holds the whole slice.
                do
                {
                    var currentBytesRead = await InputStream.ReadAsync(contentBuffer, totalBytesReadInContentBuffer, currentBytesLeftToRead).ConfigureAwait(false);
                    // A read of 0 means the stream ended before ContentLength bytes. Throwing
                    // stops a body shorter than the declared Content-Length.
                    if (currentBytesRead == 0)
                    {
                        throw new System.IO.EndOfStreamException("Stream ended before the chunk's content length was read");
                    }

                    totalBytesReadInContentBuffer += currentBytesRead;
                    currentBytesLeftToRead -= currentBytesRead;
                }
                while (currentBytesLeftToRead > 0);

                // Example: 100000 bytes with a 4096-byte buffer give 24 full writes and a last
                // write of 1696 bytes.
                await stream.WriteAsync(contentBuffer, 0, totalBytesReadInContentBuffer).ConfigureAwait(false);

                totalBytesLeftToWrite -= totalBytesReadInContentBuffer;
            }
            while (totalBytesLeftToWrite > 0);

            await stream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>Validate the length of the content to send</summary>
        /// <param name="length">length of the content</param>
        /// <returns></returns>
        protected override bool TryComputeLength(out long length)
        {
            // Reporting a known length lets HttpClient send Content-Length instead of chunked
            // transfer encoding.
            length = ContentLength;
            return true;
        }
    }
}
