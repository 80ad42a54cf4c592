/*
 * Each frame sets its own height to a source rect's height plus expandHeight, capped at maxHeight,
 * and keeps its width. As an IGUISetter it takes the "height" key as that cap.
 */
using UnityEngine;

public class GUIFitter :MonoBehaviour, IGUISetter {

	public GameObject source;
	public float expandHeight;
	public float maxHeight;

	public bool Set(string[] keys, int offset, int index, object value) {
		if (keys[offset].Equals("height")) {
			// Value must be a boxed float, as for GUINode's height.
			maxHeight = (float)value;
			return true;
		} else {
			return false;
		}
	}

	void LateUpdate() {
		RectTransform self = GetComponent<RectTransform>();
		Vector2 size = new Vector2();
		if (source != null) {
			RectTransform source = this.source.GetComponent<RectTransform>();
			size.x = self.sizeDelta.x;
			size.y = Mathf.Min(source.sizeDelta.y + expandHeight, maxHeight);
		} else {
			// Without a source, every RectTransform found here, this one included, overwrites
			// size, so the last one listed decides.
			foreach (RectTransform rect in GetComponentsInChildren<RectTransform>()) {
				size.x = self.sizeDelta.x;
				size.y = Mathf.Min(rect.sizeDelta.y + expandHeight, maxHeight);
			}
		}
		self.sizeDelta = size;
	}
	
}
