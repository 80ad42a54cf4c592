/*
 * Sets "text" and "color" on valueNode's Text when valueNode exists and passes every other key to
 * GUINode.
 */
using UnityEngine.UI;

public class TextNode : GUINode {

	public override void Set(string[] keys, int offset, int index, object value) {
		if (valueNode != null && keys[offset].Equals("text")) {
			Text text = valueNode.GetComponent<Text>();
			text.text = value.ToString();
		} else if (valueNode != null && keys[offset].Equals("color")) {
			Text text = valueNode.GetComponent<Text>();
			// Accepts HTML colors such as "#FF8000" or "red"; an invalid string keeps the old
			// color.
			if (UnityEngine.ColorUtility.TryParseHtmlString(value.ToString(), out var newColor)) text.color = newColor;
		} else {
			base.Set(keys, offset, index, value);
		}
	}

}
