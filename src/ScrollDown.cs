/*
 * Scrolls the ScrollRect to normalized (0, 0), its bottom-left, in each frame where contentNode
 * has more children than in the frame before.
 */
using UnityEngine;

public class ScrollDown : MonoBehaviour {

	private GUINode node;
	private int count;

	void LateUpdate() {
		if (node == null) node = GetComponent<GUINode>();
		if (node.contentNode.transform.childCount > count) {
			GetComponent<UnityEngine.UI.ScrollRect>().normalizedPosition = new Vector2(0, 0);
		}
		count = node.contentNode.transform.childCount;
	}
	
}
