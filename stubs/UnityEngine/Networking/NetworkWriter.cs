// Stand-in for the engine's networking (UnityEngine.Networking, UNet): a byte buffer that really round-trips with NetworkReader.
using System;
using System.IO;
using System.Text;

namespace UnityEngine.Networking
{
    public partial class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;

        public NetworkWriter() { w = new BinaryWriter(stream, Encoding.UTF8); }
        public byte[] ToArray() => stream.ToArray();

        public void Write(byte value) => w.Write(value);
        public void Write(bool value) => w.Write(value);
        public void Write(short value) => w.Write(value);
        public void Write(ushort value) => w.Write(value);
        public void Write(int value) => w.Write(value);
        public void Write(uint value) => w.Write(value);
        public void Write(float value) => w.Write(value);
        public void Write(Vector3 value) { Write(value.x); Write(value.y); Write(value.z); }
        public void Write(NetworkInstanceId value) => WritePackedUInt32(value.Value);

        // Variable-length unsigned integers: 7 bits a byte, high bit set while more follow.
        public void WritePackedUInt32(uint value) => WritePackedUInt64(value);
        /// <summary>
        /// Values are packed 7 bits a byte, lowest bits first, so 300 is written as 0xAC then 0x02.
        /// UNet's own NetworkWriter uses a different packed layout, in which values up to 240 fit
        /// in one byte, so these bytes do not match what UNet writes.
        /// </summary>
        public void WritePackedUInt64(ulong value)
        {
            do
            {
                byte b = (byte)(value & 0x7F);
                value >>= 7;
                if (value != 0) b |= 0x80;
                w.Write(b);
            } while (value != 0);
        }
    }

    public partial class NetworkReader
    {
        readonly BinaryReader r;
        readonly MemoryStream stream;

        public NetworkReader() : this(new byte[0]) { }
        public NetworkReader(byte[] buffer) { stream = new MemoryStream(buffer ?? new byte[0], false); r = new BinaryReader(stream, Encoding.UTF8); }

        void Need(int count)
        {
            if (stream.Position + count > stream.Length)
                throw new IndexOutOfRangeException("NetworkReader: read past the end (" + stream.Position + "+" + count + " > " + stream.Length + ")");
        }

        public byte ReadByte() { Need(1); return r.ReadByte(); }
        public bool ReadBoolean() { Need(1); return r.ReadBoolean(); }
        public short ReadInt16() { Need(2); return r.ReadInt16(); }
        public ushort ReadUInt16() { Need(2); return r.ReadUInt16(); }
        public int ReadInt32() { Need(4); return r.ReadInt32(); }
        public uint ReadUInt32() { Need(4); return r.ReadUInt32(); }
        public float ReadSingle() { Need(4); return r.ReadSingle(); }
        public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(ReadPackedUInt32());

        public uint ReadPackedUInt32()
        {
            ulong value = ReadPackedUInt64();
            if (value > uint.MaxValue) throw new IndexOutOfRangeException("NetworkReader: packed value does not fit 32 bits");
            return (uint)value;
        }
        public ulong ReadPackedUInt64()
        {
            ulong value = 0;
            for (int shift = 0; shift < 64; shift += 7)
            {
                byte b = ReadByte();
                value |= (ulong)(b & 0x7F) << shift;
                if ((b & 0x80) == 0) return value;
            }
            throw new IndexOutOfRangeException("NetworkReader: packed value too long");
        }
    }
}
