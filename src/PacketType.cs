/// <summary>
/// Named byte codes for the packet type byte that InPacket reads from each packet's second byte;
/// the sixteen values are sparse, skipping 8–11 and several above 15.
/// </summary>
public class PacketType {

    public const byte init = 0;
    public const byte gui = 1;
    public const byte alert = 2;
    public const byte clearCache = 3;
    public const byte mic = 4;
    public const byte setObject = 5;
    public const byte notification = 6;
    public const byte objectVolume = 7;
    public const byte pref = 12;
    public const byte key = 13;
    public const byte reconnect = 14;
    public const byte error = 15;
    public const byte setCamera = 28;
    public const byte click = 30;
    public const byte url = 34;
    public const byte time = 40;

}
