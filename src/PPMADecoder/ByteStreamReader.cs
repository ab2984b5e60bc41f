using System;
using System.IO;

namespace PPMADecoder
{
    /// <summary>
    /// Reads a stream bit by bit, most significant bit first. A byte is taken from the stream only
    /// when its first bit is needed, and the stream is left open.
    /// </summary>
    class ByteStreamReader : IDisposable
    {
        readonly Stream _stream;
        int _currentByte;
        int _bitsLeft = 0;

        public ByteStreamReader(Stream stream)
        {
            _stream = stream;
        }

        /// <returns>the next bit, 0 or 1</returns>
        public int Read()
        {
            if (_bitsLeft == 0)
            {
                _currentByte = _stream.ReadByte();
                _bitsLeft = 8;
            }
            _bitsLeft--;
            return (_currentByte >> _bitsLeft) & 1;
        }

        /// <summary>
        /// The stream belongs to the caller, which goes on reading it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
