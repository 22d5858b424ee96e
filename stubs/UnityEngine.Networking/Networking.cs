// Stand-in for UNet (UnityEngine.Networking): the writer and reader of network messages, over little-endian
// bytes (System.IO.BinaryWriter/BinaryReader do the work), and network instance ids.
using System.IO;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId
    {
        public NetworkInstanceId(uint value) { Value = value; }
        public uint Value { get; }
    }

    public class NetworkWriter
    {
        private readonly MemoryStream _stream = new MemoryStream();
        private readonly BinaryWriter _writer;

        public NetworkWriter() { _writer = new BinaryWriter(_stream); }

        public void Write(int value) => _writer.Write(value);
        public void Write(short value) => _writer.Write(value);
        public void Write(float value) => _writer.Write(value);
        /// <summary>
        /// Writes the id as four fixed little-endian bytes, and ReadNetworkId reads it back that
        /// way; UNet packs it into a variable-length integer, so the message sizes differ.
        /// </summary>
        public void Write(NetworkInstanceId value) => _writer.Write(value.Value);

        public byte[] ToArray()
        {
            _writer.Flush();
            return _stream.ToArray();
        }
    }

    public class NetworkReader
    {
        private readonly BinaryReader _reader;
        private readonly byte[] _buffer;

        public NetworkReader(byte[] buffer)
        {
            _buffer = buffer;
            _reader = new BinaryReader(new MemoryStream(buffer));
        }

        public int Length => _buffer.Length;
        public uint Position => (uint)_reader.BaseStream.Position;

        public int ReadInt32() => _reader.ReadInt32();
        public short ReadInt16() => _reader.ReadInt16();
        public float ReadSingle() => _reader.ReadSingle();
        public NetworkInstanceId ReadNetworkId() => new NetworkInstanceId(_reader.ReadUInt32());
    }
}
