/*
 * Binds an InputField on valueNode: "text", "placeholder", "hide" and "focus" configure it, and
 * OnChange reports its text as "<id>.text". Other keys go to TextNode.
 */
using UnityEngine.UI;

public class InputNode : TextNode {

	public void OnChange() {
		InputField inputField = valueNode.GetComponent<InputField>();
		Main.instance.ChangeGUI(GetId() + ".text", inputField.text);
	}

	public override void Set(string[] keys, int offset, int index, object value) {
		if (keys[offset].Equals("text")) {
			valueNode.GetComponent<InputField>().text = value.ToString();
		} else if (keys[offset].Equals("placeholder")) {
			valueNode.GetComponent<InputField>().placeholder.GetComponent<Text>().text = value.ToString();
		} else if (keys[offset].Equals("hide")) {
			// Any value, even false, switches the field to password entry.
			valueNode.GetComponent<InputField>().contentType = InputField.ContentType.Password;
		} else if (keys[offset].Equals("focus")) {
			InputField inputField = valueNode.GetComponent<InputField>();
			// Select and then ActivateInputField, so the field gets focus and starts editing.
			inputField.Select();
			inputField.ActivateInputField();
		} else {
			base.Set(keys, offset, index, value);
		}
	}

}
