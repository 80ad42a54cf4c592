/*
 * Menu node whose "back" key shows the back object, whatever the value, and whose back and close
 * handlers report ".back" and ".close".
 */
using UnityEngine;

public class MenuNode : GUINode {

	public GameObject back;

	public override void Set(string[] keys, int offset, int index, object value) {
		if (keys[offset].Equals("back")) { 
			back.SetActive(true);
		} else {
			base.Set(keys, offset, index, value);
		}
	}

	public virtual void OnClickBack() {
		Main.instance.ChangeGUI(GetId() + ".back", null);
	}

	public virtual void OnClickClose() {
		Main.instance.ChangeGUI(GetId() + ".close", null);
	}
	
}
