/*
 * Builds an outgoing binary packet in memory: the constructor writes a four-byte header (a fixed
 * first byte, the packet type and two zero bytes), and the write methods append length-prefixed
 * strings and tagged values.
 */
using System;
using System.IO;
using System.Text;

public class OutPacket {
    MemoryStream stream;
    BinaryWriter bw;

    public OutPacket(byte type) {
        stream = new MemoryStream();
        bw = new BinaryWriter(stream);
        bw.Write((byte)42);
    	bw.Write(type);
    	bw.Write((byte)0);
    	bw.Write((byte)0);
    }

    public byte[] GetBuffer() {
        // Returns the stream's whole internal array, which can be longer than the packet;
        // GetLength gives the number of bytes written.
        return stream.GetBuffer();
    }

    public int GetLength() {
        return (int)stream.Position;
    }

    public BinaryWriter GetWriter() {
        return bw;
    }

    public void writeString(string str) {
        var bytes = Encoding.UTF8.GetBytes(str);
        // Strings are capped at 0x7fff bytes; lengths under 128 take one byte and others two, so
        // 300 writes 0xAC (its low 7 bits with the high bit set) and then 2 (300 >> 7).
        var len = Math.Min(bytes.Length, 0x7fff);
        if (len < 128) {
            bw.Write((byte)len);
        }
        else {
            bw.Write((byte)(len | 0x80));
            bw.Write((byte)(len >> 7));
        }
        bw.Write(bytes, 0, len);
    }

    /// <summary>
    /// Values of any type other than int, float, string or ValueMap write nothing.
    /// </summary>
    public void writeValue(object obj) { // 0=Int, 1=Float, 2=String, 128=ValueMap
        if (obj is int) {
            bw.Write((byte)0);
            bw.Write((int)obj);
        }
        else if (obj is float) {
            bw.Write((byte)1);
            bw.Write((float)obj);
        }
        else if (obj is string) {
            bw.Write((byte)2);
            writeString((string)obj);
        }
        else if (obj is ValueMap) {
            bw.Write((byte)128);
            ((ValueMap)obj).Write(this);
        }
    }
}
