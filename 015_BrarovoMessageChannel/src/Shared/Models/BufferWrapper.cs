namespace Brarovo.MessageChannel.Shared.Models {

    using System;
    using System.IO;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;

    // Use an output wrapper so that we can get the final amount read into the stream
    public class BufferWrapper {

        /// <summary>
        /// Bytes already copied into MemoryStream for the message in progress; 0 means no earlier
        /// chunks.
        /// </summary>
        public int TotalReadIntoStream;
        public const int BufferSize = 2048;

        public readonly byte[] Buffer;
        public readonly MemoryStream MemoryStream;

        /// <summary>
        /// One wrapper serves a single read loop; its buffer and stream are reused across messages.
        /// </summary>
        public BufferWrapper() {
            Buffer = new byte[BufferSize];
            MemoryStream = new MemoryStream();
        }

        /// <summary>
        /// Only rewinds; the stream keeps its old length and bytes, so readers must bound by
        /// TotalReadIntoStream plus the last chunk, not by the stream length.
        /// </summary>
        public void Clear() {
            MemoryStream.Position = 0;
            TotalReadIntoStream = 0;
        }

        /// <summary>
        /// Bytes of the message in progress not read yet. Pipes run in byte mode, so each message
        /// is framed by a 4-byte little-endian length prefix.
        /// </summary>
        public int Remaining;

        public bool IsMessageComplete => Remaining == 0;

        public static byte[] Frame(string message) {
            var framed = new byte[4 + Encoding.UTF8.GetByteCount(message)];
            BitConverter.TryWriteBytes(framed.AsSpan(0, 4), framed.Length - 4);
            Encoding.UTF8.GetBytes(message, 0, message.Length, framed, 4);
            return framed;
        }

        /// <summary>
        /// Reads the next chunk of the message in progress into Buffer, first its length prefix
        /// when a message starts (empty messages carry nothing and are skipped). Returns 0 when
        /// the pipe is closed.
        /// </summary>
        public async Task<int> ReadAsync(Stream stream, CancellationToken ct) {
            for (var header = 0; Remaining == 0; header = 0) {
                while (header < 4) {
                    var read = await stream.ReadAsync(Buffer, header, 4 - header, ct).ConfigureAwait(false);
                    if (read == 0) return 0;
                    header += read;
                }
                Remaining = BitConverter.ToInt32(Buffer, 0);
            }
            var readBytes = await stream.ReadAsync(Buffer, 0, Math.Min(Remaining, BufferSize), ct).ConfigureAwait(false);
            Remaining -= readBytes;
            return readBytes;
        }

    }

}
