/*
 * Provides a seekable, growable in-memory stream that keeps its bytes in a list of fixed 8192-byte
 * arrays rather than one contiguous buffer, so growing never copies existing data. Every member
 * shares the int position, length and capacity fields. Write and SetLength grow the chunk list
 * through EnsureCapacity, Read and Write map the position to a chunk and an offset within it, and
 * GetCurrentChunk exposes the chunk under the position. After Dispose, each member that checks
 * isOpen throws ObjectDisposedException, and the Can* properties report false.
 */
using System;
using System.Collections.Generic;

namespace RalriFen.Client.Advanced
{
    class ChunkedMemoryStream : System.IO.Stream
    {
        public const int ChunkLength = 8192;
        /// <summary>
        /// Chunk i holds stream bytes from i*8192 up to (i+1)*8192. Chunks are only added, never
        /// removed.
        /// </summary>
        private readonly List<byte[]> chunks = new List<byte[]>();
        private int position;
        private int length;
        private bool isOpen = true;
        /// <summary>
        /// Total bytes across all chunks. EnsureCapacity keeps it strictly greater than length, so
        /// the chunk at index position/ChunkLength always exists, even when position sits at the
        /// end on a chunk boundary.
        /// </summary>
        private int capacity;

        public ChunkedMemoryStream()
        {
            capacity = ChunkLength;
            chunks.Add(new byte[ChunkLength]);
        }

        public override bool CanRead
        {
            get { return isOpen; }
        }

        public override bool CanSeek
        {
            get { return isOpen; }
        }

        public override bool CanWrite
        {
            get { return isOpen; }
        }

        public override long Length
        {
            get
            {
                if (!isOpen)
                {
                    throw new ObjectDisposedException(null);
                }
                return length;
            }
        }

        public override long Position
        {
            get
            {
                if (!isOpen)
                {
                    throw new ObjectDisposedException(null);
                }
                return position;
            }
            set
            {
                if (!isOpen)
                {
                    throw new ObjectDisposedException(null);
                }
                if (value < 0L || value > int.MaxValue)
                {
                    throw new ArgumentOutOfRangeException("value");
                }
                // The position is clamped to length, so setting 100 on a 40-byte stream leaves it
                // at 40.
                position = Math.Min((int) value, length);
            }
        }

        public override long Seek(long offset, System.IO.SeekOrigin origin)
        {
            if (!isOpen)
            {
                throw new ObjectDisposedException(null);
            }
            
            // Each origin is first checked for a negative result, then clamped to length. With
            // length 40, Seek(-10, End) gives 30 and Seek(5, End) gives 40.
            switch (origin)
            {
            case System.IO.SeekOrigin.Begin:
                if (offset < 0L)
                {
                    throw new System.IO.IOException(ExceptionMessages.IO_CantSeekBeforeBeginningOfStream);
                }
                position = Math.Min((int) offset, length);
                break;
            case System.IO.SeekOrigin.Current:
                if (position + offset < 0L)
                {
                    throw new System.IO.IOException(ExceptionMessages.IO_CantSeekBeforeBeginningOfStream);
                }
                position = Math.Min(position + (int) offset, length);
                break;
            case System.IO.SeekOrigin.End:
                if (length + offset < 0L)
                {
                    throw new System.IO.IOException(ExceptionMessages.IO_CantSeekBeforeBeginningOfStream);
                }
                position = Math.Min(length + (int) offset, length);
                break;
            default:
                throw new ArgumentException(ExceptionMessages.Argument_InvalidSeekOrigin, "origin");
            }
            return position;
        }

        public override void SetLength(long value)
        {
            if (!isOpen)
            {
                throw new ObjectDisposedException(null);
            }
            if (value < 0L || value > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException("value");
            }
            // Growing allocates chunks before length moves. Shrinking keeps the chunks and
            // capacity and only pulls length, and if needed position, back.
            EnsureCapacity((int) value);
            length = (int) value;
            position = Math.Min(position, length);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!isOpen)
            {
                throw new ObjectDisposedException(null);
            }
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            if (buffer.Length - offset < count)
            {
                throw new ArgumentException(ExceptionMessages.Argument_InvalidOffsetAndLength);
            }
            // Only bytes before length are readable, so at the end this is 0 and the method
            // returns without touching the buffer.
            int bytesToRead = Math.Min(count, length - position);
            if (bytesToRead == 0)
            {
                return 0;
            }
            // The copy starts part way into the first chunk and from index 0 in each later one.
            int chunk = position/ChunkLength;
            int index = position%ChunkLength;
            int remaining = bytesToRead;
            while (remaining != 0)
            {
                int bytesToCopy = Math.Min(ChunkLength - index, remaining);
                Buffer.BlockCopy(chunks[chunk], index, buffer, offset, bytesToCopy);
                ++chunk;
                index = 0;
                offset += bytesToCopy;
                remaining -= bytesToCopy;
            }
            position += bytesToRead;
            return bytesToRead;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!isOpen)
            {
                throw new ObjectDisposedException(null);
            }
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            if (offset < 0)
            {
                throw new ArgumentOutOfRangeException("offset");
            }
            if (count < 0)
            {
                throw new ArgumentOutOfRangeException("count");
            }
            if (buffer.Length - offset < count)
            {
                throw new ArgumentException(ExceptionMessages.Argument_InvalidOffsetAndLength);
            }
            int newPosition = position + count;
            // A sum past int.MaxValue wraps to a negative int, which is how a write beyond the
            // int-sized stream is detected.
            if (newPosition < 0)
            {
                throw new System.IO.IOException(ExceptionMessages.Argument_StreamTooLong);
            }
            // Only writes that extend the stream grow it. Overwriting inside the current length
            // allocates nothing.
            if (newPosition > length)
            {
                EnsureCapacity(newPosition);
                length = newPosition;
            }
            // Splits the write at chunk boundaries: writing 500 bytes at position 8000 puts 192
            // bytes at the end of chunk 0 and the remaining 308 at the start of chunk 1.
            int chunk = position/ChunkLength;
            int index = position%ChunkLength;
            int remaining = count;
            while (remaining != 0)
            {
                int bytesToCopy = Math.Min(ChunkLength - index, remaining);
                Buffer.BlockCopy(buffer, offset, chunks[chunk], index, bytesToCopy);
                ++chunk;
                index = 0;
                offset += bytesToCopy;
                remaining -= bytesToCopy;
            }
            position = newPosition;
        }

        /// <summary>
        /// All data already lives in memory, so there is nothing to flush.
        /// </summary>
        public override void Flush()
        {
        }

        /// <summary>
        /// Returns the live chunk array holding the current position, with offset set to the
        /// position within it. The capacity invariant guarantees this chunk exists.
        /// </summary>
        public byte[] GetCurrentChunk(out int offset)
        {
            if (!isOpen)
            {
                throw new ObjectDisposedException(null);
            }
            offset = position%ChunkLength;
            return chunks[position/ChunkLength];
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only marks the stream closed; the chunks stay referenced.
                isOpen = false;
            }
            base.Dispose(disposing);
        }

        private void EnsureCapacity(int capacity)
        {
            // Uses <= so a request equal to capacity still adds a chunk. Asking for 8192 with one
            // chunk yields two chunks and capacity 16384.
            while (this.capacity <= capacity)
            {
                chunks.Add(new byte[ChunkLength]);
                this.capacity += ChunkLength;
            }
        }
    }
}
