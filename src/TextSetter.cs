/*
 * As an IGUISetter, claims "text", "color" and "talign" for this object's Text, or for the
 * InputField's text when no Text is present. Other keys return false so that GUINode carries on.
 */
using UnityEngine;
using UnityEngine.UI;

public class TextSetter : MonoBehaviour, IGUISetter {

	public bool Set(string[] keys, int offset, int index, object value) {
		if (keys[offset].Equals("text")) {
			Text text = GetComponent<Text>();
			if (text != null) {
				text.text = value.ToString();
			} else {
				InputField input = GetComponent<InputField>();
				input.text = value.ToString();
			}
			return true;
		} else if (keys[offset].Equals("color")) {
			Text text = GetComponent<Text>();
			if (ColorUtility.TryParseHtmlString(value.ToString(), out var newColor)) text.color = newColor;
			// The key is claimed even when the color does not parse.
			return true;
		} else if (keys[offset].Equals("talign")) {
			Text text = GetComponent<Text>();
			// The codes are compared as objects, so only string values match; any other value
			// centers the text.
			text.alignment = value.Equals("lt") ? TextAnchor.UpperLeft : (value.Equals("t") ? TextAnchor.UpperCenter : (value.Equals("rt") ? TextAnchor.UpperRight : (value.Equals("l") ? TextAnchor.MiddleLeft : (value.Equals("r") ? TextAnchor.MiddleRight : (value.Equals("lb") ? TextAnchor.LowerLeft : (value.Equals("b") ? TextAnchor.LowerCenter : (value.Equals("rb") ? TextAnchor.LowerRight : TextAnchor.MiddleCenter)))))));
			return true;
		}
		return false;
	}

}
