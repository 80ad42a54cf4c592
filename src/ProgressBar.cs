/*
 * Shows a horizontal fill on contentNode's Image: "bar" loads its sprite and "value" sets how far
 * it fills from the left.
 */
using UnityEngine.UI;

public class ProgressBar : GUINode {

	public override void Set(string[] keys, int offset, int index, object value) {
		if (keys[offset].Equals("bar")) {
			Image back = contentNode.GetComponent<Image>();
			Main.instance.StartCoroutine(LoadImage(back, (string)value));
		} else if (keys[offset].Equals("value")) {
			Image image = contentNode.GetComponent<Image>();
			image.type = Image.Type.Filled;
			image.fillMethod = Image.FillMethod.Horizontal;
			image.fillOrigin = (int)Image.OriginHorizontal.Left;
			// value must be a boxed int percentage: 45 fills 0.45 of the width.
			image.fillAmount = (int)value * 0.01f;
		} else {
			base.Set(keys, offset, index, value);
		}
	}

	protected override void OnLoadImage(Image img) {
	}

}
