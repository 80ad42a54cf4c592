using UnityEngine;

public class WorldCamera : MonoBehaviour {

    /// <summary>
    /// The camera's distance on z; PropsImpl.UpdateCamera builds the field of view on it.
    /// </summary>
    public const float DIST = -10;

    public void Set(InPacket packet) {
        var reader = packet.GetReader();
        transform.position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), DIST);
    }
}
