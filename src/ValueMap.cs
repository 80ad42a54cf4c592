using System.Collections.Generic;

/// <summary>
/// The protocol's map of named values. Entries are never removed, so enumeration keeps the order in
/// which they came. Wire form: a byte with the count, then each key (writeString) and value (writeValue).
/// </summary>
public class ValueMap : Dictionary<string, object> {

    public void Set(string key, object value) {
        this[key] = value;
    }

    public void Read(InPacket packet) {
        int count = packet.GetReader().ReadByte();
        for (int i = 0; i < count; i++) {
            var key = packet.readString();
            this[key] = packet.readValue();
        }
    }

    public void Write(OutPacket packet) {
        packet.GetWriter().Write((byte)Count);
        foreach (var pair in this) {
            packet.writeString(pair.Key);
            packet.writeValue(pair.Value);
        }
    }
}
