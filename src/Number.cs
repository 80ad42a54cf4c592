/*
 * Numeric input whose Change steps the value within min and max; every change is reported as
 * "<id>.text".
 */
using System;
using UnityEngine.UI;

public class Number : GUINode {

	private int min;
	private int max = 1000;

	public override void Set(string[] keys, int offset, int index, object value) {
		if (keys[offset].Equals("min")) {
			// A value that does not parse makes the bound 0.
			int.TryParse(value.ToString(), out min);
		} else if (keys[offset].Equals("max")) {
			int.TryParse(value.ToString(), out max);
		} else {
			base.Set(keys, offset, index, value);
		}
	}

	public void OnChange() {
		InputField inputField = valueNode.GetComponent<InputField>();
		Main.instance.ChangeGUI(GetId() + ".text", inputField.text);
	}

	public void Change(int delta) {
		InputField inputField = valueNode.GetComponent<InputField>();
		int num;
		int.TryParse(inputField.text, out num);
		// Text that does not parse counts as 0. For example, "995" plus 10 is clamped to the
		// default max of 1000.
		inputField.text = Math.Min(Math.Max(num + delta, min), max).ToString();
		Main.instance.ChangeGUI(GetId() + ".text", inputField.text);
	}
	
}
