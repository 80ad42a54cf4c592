/*
 * Keeps its own size and its first child's size in step each frame, and either centers that child
 * or takes over its stretch anchors.
 */
using UnityEngine;

public class Stack : GUINode {

	private Vector2 initSize;

	void Awake() {
		initSize =  GetComponent<RectTransform>().sizeDelta;
	}
	
	void LateUpdate () {
		if (transform.childCount != 0) {
			RectTransform rectCh = transform.GetChild(0).GetComponent<RectTransform>();
			RectTransform rect = GetComponent<RectTransform>();
			Vector2 sizeSelf = rect.sizeDelta;
			Vector2 sizeCh = rectCh.sizeDelta;
			// On each axis, an unchanged own size follows the child and is remembered, while a
			// size changed from outside is pushed onto the child.
			if (initSize.x == sizeSelf.x) {
				sizeSelf.x = sizeCh.x;
				initSize.x = sizeCh.x;
			} else {
				sizeCh.x = sizeSelf.x;
			}
			if (initSize.y == sizeSelf.y) {
				sizeSelf.y = sizeCh.y;
				initSize.y = sizeCh.y;
			} else {
				sizeCh.y = sizeSelf.y;
			}
			rect.sizeDelta = sizeSelf;
			// A child spanning less than half the parent on both axes counts as fixed-size and is
			// centered.
			if (rectCh.anchorMax.x - rectCh.anchorMin.x < 0.5f && rectCh.anchorMax.y - rectCh.anchorMin.y < 0.5f) {
				rectCh.anchorMax = rectCh.anchorMin = rectCh.pivot = new Vector2(0.5f, 0.5f);
				rectCh.anchoredPosition = new Vector2(0, 0);
				rectCh.sizeDelta = sizeCh;
			} else {
				rect.anchorMax = rectCh.anchorMax;
				rect.anchorMin = rectCh.anchorMin;
			}
		}
	}
}
