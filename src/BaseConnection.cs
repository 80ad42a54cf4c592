/// <summary>
/// Where packets for the server go: TCP.Connection, or FileConnection during a replay.
/// </summary>
public interface BaseConnection {

	void Send(OutPacket packet);

}
