/*
 * Reads one packet from a byte slice. The constructor takes the packet type from the slice's
 * second byte and skips a four-byte header. Callers then read fields in order, either through the
 * shared reader or through readString and readValue. readValue decodes a tag byte and, for tag
 * 128, passes this packet to ValueMap.Read. Every accessor moves the same stream position.
 */
using System.IO;
using System.Text;

public class InPacket {

    private byte type;
    private MemoryStream stream;
    private BinaryReader br;

    public InPacket(byte[] data) : this(data, 0, data.Length) {
    }

    public InPacket(byte[] data, int offset, int length) {
        type = data[offset + 1];
        stream = new MemoryStream(data, offset, length);
        br = new BinaryReader(stream);
        // Moves past the header; the type byte at offset + 1 lies inside it.
        br.ReadInt32();
    }

    public byte GetType() {
        return type;
    }

    public BinaryReader GetReader() {
        return br;
    }

    public MemoryStream GetStream() {
        return stream;
    }

    public int Available() {
        return (int)(stream.Length - stream.Position);
    }

    public int GetLength() {
        return (int)stream.Length;
    }

    public string readString() {
        int n = br.ReadByte();
        // A first byte of 128 or more sets the continuation bit, and the next byte holds the
        // higher bits: 0x85 0x02 gives 2 << 7 | 5 = 261 bytes.
        if (n >= 128) {
            n = br.ReadByte() << 7 | n & 127;
        }
        return Encoding.UTF8.GetString(br.ReadBytes(n));
    }

    public object readValue() {
        byte valueType = br.ReadByte();
        if (valueType == 0) {
            return br.ReadInt32();
        } else if (valueType == 1) {
            return br.ReadSingle();
        } else if (valueType == 2) {
            return readString();
        } else if (valueType == 20) {
            // The element count is a single byte, so arrays hold at most 255 items.
            int[] array = new int[br.ReadByte()];
            for (int i = 0; i < array.Length; i++) {
                array[i] = br.ReadInt32();
            }
            return array;
        } else if (valueType == 21) {
            float[] array = new float[br.ReadByte()];
            for (int i = 0; i < array.Length; i++) {
                array[i] = br.ReadSingle();
            }
            return array;
        } else if (valueType == 128) {
            ValueMap valueMap = new ValueMap();
            valueMap.Read(this);
            return valueMap;
        } else {
            // An unknown tag consumes only the tag byte.
            return null;
        }
    }

}
