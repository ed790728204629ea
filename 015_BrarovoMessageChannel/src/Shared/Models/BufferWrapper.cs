namespace Brarovo.MessageChannel.Shared.Models {

    using System.IO;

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

    }

}
