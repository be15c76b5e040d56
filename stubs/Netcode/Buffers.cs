// Stand-in (a small working replacement) for Unity Netcode for GameObjects: byte buffers and the synchronize serializer.
using System;
using System.Buffers.Binary;
using Unity.Collections;
using UnityEngine;

namespace Unity.Netcode
{
    public sealed class FastBufferWriter : IDisposable
    {
        private byte[] _buf;
        private readonly int _max;

        /// <summary>
        /// The Allocator is ignored and a managed array grows as needed, whereas Netcode allocates
        /// native memory with it.
        /// </summary>
        public FastBufferWriter(int size, Allocator allocator, int maxSize = -1)
        {
            _buf = new byte[Math.Max(size, 0)];
            _max = Math.Max(maxSize, _buf.Length);
        }

        public int Length { get; private set; }

        private Span<byte> Take(int n)
        {
            if (Length + n > _max) throw new OverflowException("Writing past the end of the buffer");
            if (Length + n > _buf.Length) Array.Resize(ref _buf, Math.Min(_max, Math.Max(Length + n, _buf.Length * 2)));
            Span<byte> s = _buf.AsSpan(Length, n);
            Length += n;
            return s;
        }

        public void WriteValueSafe(bool v) => Take(1)[0] = v ? (byte)1 : (byte)0;
        public void WriteValueSafe(byte v) => Take(1)[0] = v;
        public void WriteValueSafe(int v) => BinaryPrimitives.WriteInt32LittleEndian(Take(4), v);
        public void WriteValueSafe(uint v) => BinaryPrimitives.WriteUInt32LittleEndian(Take(4), v);
        public void WriteValueSafe(ulong v) => BinaryPrimitives.WriteUInt64LittleEndian(Take(8), v);
        public void WriteValueSafe(float v) => BinaryPrimitives.WriteSingleLittleEndian(Take(4), v);
        public void WriteValueSafe(Vector3 v) { WriteValueSafe(v.x); WriteValueSafe(v.y); WriteValueSafe(v.z); }
        public void WriteValueSafe(Quaternion v) { WriteValueSafe(v.x); WriteValueSafe(v.y); WriteValueSafe(v.z); WriteValueSafe(v.w); }

        public void WriteValueSafe(string v)
        {
            // A null string is written as empty here; the Netcode writer reads its Length and
            // throws on null.
            v ??= "";
            WriteValueSafe((uint)v.Length);
            foreach (char c in v) BinaryPrimitives.WriteUInt16LittleEndian(Take(2), c);
        }

        internal void WriteBytes(byte[] b) { WriteValueSafe(b.Length); b.CopyTo(Take(b.Length)); }

        public byte[] ToArray() => _buf.AsSpan(0, Length).ToArray();

        /// <summary>
        /// Nothing is freed here; the Netcode writer releases its native buffer on Dispose.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class FastBufferReader
    {
        private readonly byte[] _buf;

        internal FastBufferReader(byte[] data) { _buf = data; }

        public int Position { get; private set; }

        public bool TryBeginRead(int bytes) => Position + bytes <= _buf.Length;

        private ReadOnlySpan<byte> Take(int n)
        {
            if (n < 0 || !TryBeginRead(n)) throw new OverflowException("Reading past the end of the buffer");
            Position += n;
            return _buf.AsSpan(Position - n, n);
        }

        public void ReadValueSafe(out bool v) => v = Take(1)[0] != 0;
        public void ReadValueSafe(out byte v) => v = Take(1)[0];
        public void ReadValueSafe(out int v) => v = BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public void ReadValueSafe(out uint v) => v = BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public void ReadValueSafe(out ulong v) => v = BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public void ReadValueSafe(out float v) => v = BinaryPrimitives.ReadSingleLittleEndian(Take(4));

        public void ReadValueSafe(out Vector3 v)
        {
            ReadValueSafe(out float x); ReadValueSafe(out float y); ReadValueSafe(out float z);
            v = new Vector3(x, y, z);
        }

        public void ReadValueSafe(out Quaternion v)
        {
            ReadValueSafe(out float x); ReadValueSafe(out float y); ReadValueSafe(out float z); ReadValueSafe(out float w);
            v = new Quaternion(x, y, z, w);
        }

        public void ReadValueSafe(out string v)
        {
            ReadValueSafe(out uint n);
            var cs = new char[n];
            for (int i = 0; i < cs.Length; i++) cs[i] = (char)BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
            v = new string(cs);
        }

        internal byte[] ReadBytes() { ReadValueSafe(out int n); return Take(n).ToArray(); }
    }

    public interface IReaderWriter { }

    public struct BufferSerializer<T> where T : IReaderWriter
    {
        private readonly FastBufferReader _r;
        private readonly FastBufferWriter _w;
        internal BufferSerializer(FastBufferReader r, FastBufferWriter w) { _r = r; _w = w; }

        public bool IsReader => _r != null;
        public bool IsWriter => _r == null;
        /// <summary>
        /// Only byte, ulong, Vector3 and Quaternion pass through this stub; the Netcode serializer
        /// also takes other primitives, strings, arrays and INetworkSerializable values.
        /// </summary>
        public void SerializeValue(ref byte v) { if (IsReader) _r.ReadValueSafe(out v); else _w.WriteValueSafe(v); }
        public void SerializeValue(ref ulong v) { if (IsReader) _r.ReadValueSafe(out v); else _w.WriteValueSafe(v); }
        public void SerializeValue(ref Vector3 v) { if (IsReader) _r.ReadValueSafe(out v); else _w.WriteValueSafe(v); }
        public void SerializeValue(ref Quaternion v) { if (IsReader) _r.ReadValueSafe(out v); else _w.WriteValueSafe(v); }
    }
}
