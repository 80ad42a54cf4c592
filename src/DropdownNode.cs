/*
 * Drives a Dropdown from keyed maps: "list" fills text options and "images" fills image options,
 * both in the map's enumeration order. The map is kept so that option indexes translate back to
 * keys. "sel" selects an option by key, and user changes are reported as the selected key.
 */
using System.Collections.Generic;
using UnityEngine.UI;

public class DropdownNode : GUINode {

	private ValueMap dict;
	private string sel;
	/// <summary>
	/// True only while Set("sel") moves the dropdown, so OnChange does not echo that move back
	/// through ChangeGUI.
	/// </summary>
	private bool change;

	public override void Set(string[] keys, int offset, int index, object value) {
		if (keys[offset].Equals("list")) { 
			Dropdown dropdown = valueNode.GetComponent<Dropdown>();
			List<string> list = new List<string>();
			dict = (ValueMap)value;
			foreach (KeyValuePair<string, object> el in dict) {
				list.Add((string)el.Value);
			}
			dropdown.ClearOptions();
			dropdown.AddOptions(list);
		} else if (keys[offset].Equals("images")) {
			// Each option shows this placeholder sprite until its own image loads.
			UnityEngine.Sprite sprite = UnityEngine.Sprite.Create(new UnityEngine.Texture2D(2, 2), new UnityEngine.Rect(0, 0, 2, 2), new UnityEngine.Vector2(0, 0));
			Dropdown dropdown = valueNode.GetComponent<Dropdown>();
			dropdown.ClearOptions();
			dict = (ValueMap)value;
			foreach (KeyValuePair<string, object> el in dict) {
				dropdown.options.Add(new Dropdown.OptionData(sprite));
				StartCoroutine(LoadImage(dropdown.options[dropdown.options.Count - 1], (string)el.Value));
			}
		} else if (keys[offset].Equals("sel")) {
			// dict must already hold a list or images map. A null sel picks the first entry, and
			// an unknown key leaves the selection alone. With keys a, b, c and sel "b", i ends at
			// 1.
			sel = (string)value;
			change = true;
			Dropdown dropdown = valueNode.GetComponent<Dropdown>();
			int i = 0;
			foreach (KeyValuePair<string, object> el in dict) {
				if (sel == null || el.Key.Equals(value)) {
					UnityEngine.Debug.Log($"Dropdown sel {el.Key} {el.Value}");
					dropdown.value = i;
					if (dropdown.captionImage != null) dropdown.captionImage.sprite = dropdown.options[i].image;
					break;
				}
				i++;
			}
			change = false;
		} else {
			base.Set(keys, offset, index, value);
		}
	}

	public void OnChange() {
		if (change) return;
		Dropdown dropdown = valueNode.GetComponent<Dropdown>();
		int i = 0;
		foreach (KeyValuePair<string, object> el in dict) {
			if (i == dropdown.value) {
				Main.instance.ChangeGUI(GetId() + ".sel", el.Key);
				break;
			}
			i++;
		}
	}

	protected override void OnLoadImage(Image img) {
		// Re-applies the stored selection so the caption shows an option image once that image has
		// loaded.
		Set(new string[] { "sel" }, 0, 0, sel);
	}

}
