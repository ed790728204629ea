/*
 * Reusable read state for one connection: a fixed 2048-byte chunk buffer, a stream that gathers
 * multi-read messages, and the count gathered so far.
 */
using System.IO;

namespace Brarovo.MessageChannel.Shared.Models
{
    public class BufferWrapper
    {
        public const int BufferSize = 1024 * 2;

        public readonly byte[] Buffer;

        public readonly MemoryStream MemoryStream;

        public int TotalReadIntoStream = 0;

        public BufferWrapper()
        {
            Buffer = new byte[BufferSize];
            MemoryStream = new MemoryStream();
        }

        public void Clear()
        {
            MemoryStream.Position = 0;
            TotalReadIntoStream = 0;
        }
    }
}
