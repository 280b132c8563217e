using System;
using System.IO;
using System.IO.MemoryMappedFiles;

namespace CalriTor.MMF
{
    public enum MapAccess
    {
        FileMapAllAccess
    }

    /// <summary>
    /// A named shared-memory block created by the service, opened by name.
    /// </summary>
    public class MemoryMappedFile
    {
        private System.IO.MemoryMappedFiles.MemoryMappedFile m_mapping;

        public void Open(string name)
        {
            m_mapping = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(name, MemoryMappedFileRights.ReadWrite);
        }

        public MapViewStream MapView(MapAccess access, long offset, long size)
        {
            return new MapViewStream(m_mapping.CreateViewAccessor(offset, size, MemoryMappedFileAccess.ReadWrite), size);
        }
    }

    /// <summary>
    /// A stream over a mapped view, with reads and writes of DWORDs at absolute offsets that leave Position alone.
    /// </summary>
    public class MapViewStream : Stream
    {
        private readonly MemoryMappedViewAccessor m_view;
        private readonly long m_size;
        private long m_position;

        // Nothing mapped yet
        public MapViewStream()
        {
        }

        internal MapViewStream(MemoryMappedViewAccessor view, long size)
        {
            m_view = view;
            m_size = size;
        }

        public uint ReadUInt32At(long offset)
        {
            return m_view.ReadUInt32(offset);
        }

        public void WriteUInt32At(long offset, uint value)
        {
            m_view.Write(offset, value);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            int read = m_view.ReadArray(m_position, buffer, offset, (int)Math.Min(count, m_size - m_position));
            m_position += read;
            return read;
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            m_view.WriteArray(m_position, buffer, offset, count);
            m_position += count;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin:
                    m_position = offset;
                    break;
                case SeekOrigin.Current:
                    m_position += offset;
                    break;
                case SeekOrigin.End:
                    m_position = m_size + offset;
                    break;
            }
            return m_position;
        }

        public override void Flush()
        {
            m_view.Flush();
        }

        public override bool CanRead { get { return true; } }
        public override bool CanSeek { get { return true; } }
        public override bool CanWrite { get { return true; } }
        public override long Length { get { return m_size; } }

        public override long Position
        {
            get { return m_position; }
            set { m_position = value; }
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException("A mapped view has a fixed size");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && m_view != null)
                m_view.Dispose();
            base.Dispose(disposing);
        }
    }
}
