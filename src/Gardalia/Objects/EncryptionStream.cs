/*
 * Reads from a wrapped stream in chunks of a length chosen by each call, keeping any bytes read
 * past that length in an internal memory stream so the next Read returns them first. Each Read
 * fills the cache until it holds the requested length or the source returns zero bytes. It then
 * copies the front of the cache into the caller's buffer and keeps the rest for later.
 */
using System;
using System.IO;
using Gardalia.Interfaces;

namespace Gardalia.Objects
{
    // A class that allows us to work with data in consticent block sizes.
    public class EncryptionStream
    {
        private IEncryption _encryption;
        private Stream _stream;
        // This stream acts as a storage in between calls to read, so we can buffer output/keep input consistent.
        private MemoryStream _ms = new MemoryStream();
        public EncryptionStream(Stream baseStream, IEncryption encryption, int blockSize)
        {
            _stream = baseStream;
            _encryption = encryption;

        }
        // In the standard stream read is a best-guess operation.
        // In this case we need to try and block read to an encryptable size.

        // Stream should be the stream we're piping, not the stream we're using as a cache
        public int Read(byte[] buffer, int length)
        {
            // result starts at the requested length and only shrinks, when the source runs dry or
            // the cache holds fewer bytes.
            int result = length;
       
            // We don't necessarily have the finalised length of a block
            int totalRead = 0;

            // Load until we hit the length, or if it turns out we don't have that much content.
            while(_ms.Length < length && _stream.CanRead)
            {
                // Each pass asks the source for a full length of bytes; a short read keeps the
                // loop going until the cache reaches length or a read returns zero.
                byte[] localBuf = new byte[length];
                int read = _stream.Read(localBuf, 0, length);
                _ms.Write(localBuf, 0, read);
                totalRead += read;

                // Check if we still have data
                if(read == 0)
                {
                    // At this point if we hit the ends
                    result = (int)_ms.Length;
                    break;
                }

            }

            byte[] encryptionQueue = _ms.ToArray();
            // Example: length 16 with 20 bytes cached gives result 16 and keeps 4 bytes; at end of
            // source with 5 cached, result is 5 and nothing is kept, and later calls return 0.
            result = (int)Math.Min(result, _ms.Length);

            byte[] remaining = new byte[_ms.Length - result];
            // Copy from the start of the encryption queue to the end of the return buffer. 
            System.Buffer.BlockCopy(encryptionQueue, 0, buffer, 0, result);
            // Copy the remaining leftover bytes too
            System.Buffer.BlockCopy(encryptionQueue, result, remaining, 0, (int)(_ms.Length - result));
            // Truncating and rewriting leaves only the leftover bytes with the position at their
            // end, so the next fill appends after them.
            _ms.SetLength(0);
            _ms.Write(remaining, 0, remaining.Length);

            return result;
        }
    }
}
