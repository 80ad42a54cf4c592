/// <summary>
/// Asked by GUINode.Set, on the node and below it, before the node's own keys. Returns true when it
/// consumes keys[offset].
/// </summary>
public interface IGUISetter {

	bool Set(string[] keys, int offset, int index, object value);

}
