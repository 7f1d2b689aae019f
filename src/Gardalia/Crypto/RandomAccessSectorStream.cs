using System;
using System.IO;

namespace Gardalia.Crypto
{
    /// <summary>
    /// A stream whose data is stored as whole sectors of the inner stream, each transformed on its
    /// own (by sector number), so that any position can be read or written. The inner length is
    /// always a whole number of sectors: a last, partial sector is stored in full.
    /// </summary>
    public abstract class RandomAccessSectorStream : Stream
    {
        private readonly Stream _inner;
        private readonly byte[] _sector;
        private long _position;
        private long _loaded = -1;
        private bool _dirty;
        private bool _disposed;

        protected RandomAccessSectorStream(Stream inner, int sectorSize)
        {
            _inner = inner;
            SectorSize = sectorSize;
            _sector = new byte[sectorSize];
        }

        public int SectorSize { get; private set; }

        protected abstract void EncryptSector(long sectorNumber, byte[] sector);
        protected abstract void DecryptSector(long sectorNumber, byte[] sector);

        public override bool CanRead { get { return _inner.CanRead; } }
        public override bool CanSeek { get { return _inner.CanSeek; } }
        public override bool CanWrite { get { return _inner.CanWrite; } }

        public override long Length
        {
            get { return Math.Max(_inner.Length, _dirty ? (_loaded + 1) * SectorSize : 0); }
        }

        public override long Position
        {
            get { return _position; }
            set { _position = value; }
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin: _position = offset; break;
                case SeekOrigin.Current: _position += offset; break;
                default: _position = Length + offset; break;
            }
            return _position;
        }

        private void Load(long sectorNumber)
        {
            if (_loaded == sectorNumber) return;
            Flush();
            long start = sectorNumber * SectorSize;
            if (start + SectorSize <= _inner.Length)
            {
                _inner.Position = start;
                int read = 0;
                while (read < SectorSize)
                {
                    int n = _inner.Read(_sector, read, SectorSize - read);
                    if (n <= 0) throw new EndOfStreamException();
                    read += n;
                }
                DecryptSector(sectorNumber, _sector);
            }
            else
                Array.Clear(_sector, 0, SectorSize);
            _loaded = sectorNumber;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int total = 0;
            while (count > 0 && _position < _inner.Length)
            {
                long number = _position / SectorSize;
                int within = (int)(_position % SectorSize);
                Load(number);
                int n = Math.Min(count, SectorSize - within);
                Buffer.BlockCopy(_sector, within, buffer, offset, n);
                offset += n;
                count -= n;
                total += n;
                _position += n;
            }
            return total;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            while (count > 0)
            {
                long number = _position / SectorSize;
                int within = (int)(_position % SectorSize);
                // Sectors skipped over are written as zeros first, so the file has no holes.
                while (_inner.Length < number * SectorSize)
                {
                    Load(_inner.Length / SectorSize);
                    _dirty = true;
                    Flush();
                }
                Load(number);
                int n = Math.Min(count, SectorSize - within);
                Buffer.BlockCopy(buffer, offset, _sector, within, n);
                _dirty = true;
                offset += n;
                count -= n;
                _position += n;
            }
        }

        public override void Flush()
        {
            if (_dirty)
            {
                byte[] stored = (byte[])_sector.Clone();
                EncryptSector(_loaded, stored);
                _inner.Position = _loaded * SectorSize;
                _inner.Write(stored, 0, SectorSize);
                _dirty = false;
            }
            _inner.Flush();
        }

        public override void SetLength(long value)
        {
            Flush();
            _loaded = -1;
            long sectors = (value + SectorSize - 1) / SectorSize;
            if (sectors * SectorSize < _inner.Length)
                _inner.SetLength(sectors * SectorSize);
            else if (value > 0)
            {
                long keep = _position;
                _position = value - 1;
                if (_position >= _inner.Length) Write(new byte[1], 0, 1);
                _position = keep;
                Flush();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && !_disposed)
            {
                _disposed = true;
                Flush();
                _inner.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
