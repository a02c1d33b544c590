/*
 * Sequential little-endian reader over a byte array, plus static helpers that decode values at
 * fixed offsets within a record buffer.
 */
using System;

namespace NineDragons.Data
{
    internal sealed class ByteCursor
    {
        private readonly byte[] _data;
        public int Pos;

        public int Length { get { return _data.Length; } }

        public ByteCursor(byte[] data, int pos = 0)
        {
            _data = data ?? throw new ArgumentNullException("data");
            Pos = pos;
        }

        public bool CanRead(int n) { return Pos + n <= _data.Length; }

        /// <summary>
        /// Past the end it returns zero and still advances Pos, so reads never throw; CanRead is
        /// what tells a caller it has run out of data.
        /// </summary>
        public byte U8() { return Pos < _data.Length ? _data[Pos++] : (byte)(Pos++ & 0); }
        public sbyte I8() { return (sbyte)U8(); }
        /// <summary>
        /// Multi-byte reads are built from U8 calls, low byte first, so bytes 0x34 0x12 give
        /// 0x1234.
        /// </summary>
        public ushort U16() { int b0 = U8(), b1 = U8(); return (ushort)(b0 | (b1 << 8)); }
        public short I16() { return (short)U16(); }
        public uint U32()
        {
            int b0 = U8(), b1 = U8(), b2 = U8(), b3 = U8();
            return (uint)(b0 | (b1 << 8) | (b2 << 16) | (b3 << 24));
        }
        public int I32() { return (int)U32(); }
        /// <summary>
        /// Reinterprets the four bytes' bits as an IEEE single rather than converting the integer
        /// value.
        /// </summary>
        public float F32() { return BitConverter.Int32BitsToSingle(I32()); }
        public void Skip(int n) { Pos += n; }

        /// <summary>
        /// These index the array directly, so an offset whose bytes lie past its end throws.
        /// </summary>
        public static short I16At(byte[] p, int off) { return (short)(p[off] | (p[off + 1] << 8)); }
        public static ushort U16At(byte[] p, int off) { return (ushort)(p[off] | (p[off + 1] << 8)); }
        public static uint U32At(byte[] p, int off) { return (uint)(p[off] | (p[off + 1] << 8) | (p[off + 2] << 16) | (p[off + 3] << 24)); }
    }
}
