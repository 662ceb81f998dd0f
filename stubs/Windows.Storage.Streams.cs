// Stand-in for WinRT's Windows.Storage.Streams, which Linux can't have: only the members that
// Program.cs calls, over a MemoryStream. Windows builds use the real WinRT.
using System;
using System.IO;
using System.Threading.Tasks;

namespace Windows.Storage.Streams
{
    public sealed class InMemoryRandomAccessStream : IDisposable
    {
        internal readonly MemoryStream Data = new MemoryStream();

        public ulong Size => (ulong)Data.Length;

        public void Seek(ulong position) => Data.Position = (long)position;

        public StreamAt GetOutputStreamAt(ulong position) => new StreamAt(Data, position);

        public StreamAt GetInputStreamAt(ulong position) => new StreamAt(Data, position);

        // The bytes that the stream holds from its current position on, as a decoder reads them.
        internal byte[] ReadRest() => Data.ToArray()[(int)Data.Position..];

        public void Dispose() => Data.Dispose();
    }

    // WinRT hands an IOutputStream or an IInputStream here: one cursor over the stream serves both.
    public sealed class StreamAt
    {
        internal readonly MemoryStream Data;
        internal long Position;

        internal StreamAt(MemoryStream data, ulong position)
        {
            Data = data;
            Position = (long)position;
        }
    }

    public sealed class DataWriter : IDisposable
    {
        private StreamAt target;
        private readonly MemoryStream pending = new MemoryStream();

        public DataWriter(StreamAt stream) => target = stream;

        public void WriteBytes(byte[] value) => pending.Write(value, 0, value.Length);

        // Writes what is pending into the stream at the cursor, as WinRT's StoreAsync does.
        public Task<uint> StoreAsync()
        {
            var bytes = pending.ToArray();
            target.Data.Position = target.Position;
            target.Data.Write(bytes, 0, bytes.Length);
            target.Position += bytes.Length;
            pending.SetLength(0);
            return Task.FromResult((uint)bytes.Length);
        }

        public StreamAt DetachStream()
        {
            var detached = target;
            target = null;
            return detached;
        }

        // As in WinRT, disposing a writer that still holds its stream closes that stream.
        public void Dispose() => target?.Data.Dispose();
    }

    public sealed class DataReader
    {
        private readonly StreamAt source;
        private byte[] loaded = Array.Empty<byte>();
        private int next;

        public DataReader(StreamAt stream) => source = stream;

        public Task<uint> LoadAsync(uint count)
        {
            source.Data.Position = source.Position;
            var buffer = new byte[count];
            int read = source.Data.Read(buffer, 0, (int)count);
            source.Position += read;
            loaded = [.. loaded[next..], .. buffer[..read]];
            next = 0;
            return Task.FromResult((uint)read);
        }

        public void ReadBytes(byte[] value)
        {
            Array.Copy(loaded, next, value, 0, value.Length);
            next += value.Length;
        }
    }
}
