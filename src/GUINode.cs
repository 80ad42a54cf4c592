/*
 * Applies GUI changes addressed by a key path. Set first offers the current key to each IGUISetter
 * on the node or below it, then handles layout and image keys itself. Any other key names a child
 * under contentNode, which Set descends into, deletes, or creates from a prefab when the value is
 * a map; the new child receives each map entry through Set. GetId builds the dotted path that node
 * types send back through Main.instance.ChangeGUI.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Debug = UnityEngine.Debug;

public class GUINode : MonoBehaviour {

	public GameObject contentNode;
	public GameObject valueNode;

	public virtual void Set(string[] keys, int offset, int index, object value) {
		Debug.Log($"GUINode.Set {keys[offset]} {offset} {index} {value}");
		foreach (IGUISetter setter in GetComponentsInChildren<IGUISetter>()) {
			// The first setter that returns true claims the key.
			if (setter.Set(keys, offset, index, value)) return;
		}
		if (keys[offset].Equals("image")) {
			UnityEngine.UI.Image image = valueNode.GetComponent<UnityEngine.UI.Image>();
			// Runs on Main.instance, so the load continues even if this node is disabled;
			// LoadImage checks afterwards that the node still exists.
			Main.instance.StartCoroutine(LoadImage(image, (string)value));
		} else if (keys[offset].Equals("x")) {
			RectTransform rect = GetComponent<RectTransform>();
			rect.anchoredPosition = new Vector2((float)value, rect.anchoredPosition.y);
		} else if (keys[offset].Equals("y")) {
			RectTransform rect = GetComponent<RectTransform>();
			rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, (float)value);
		} else if (keys[offset].Equals("width")) {
			UnityEngine.UI.ContentSizeFitter fit = GetComponent<UnityEngine.UI.ContentSizeFitter>();
			// Releases the fitter on this axis so that it does not override the size set here.
			if (fit != null) {
				fit.horizontalFit = UnityEngine.UI.ContentSizeFitter.FitMode.Unconstrained;
			}
			RectTransform rect = GetComponent<RectTransform>();
			// A value of zero or less is relative to the parent: a parent 800 wide and a value of
			// -20 give 780.
			rect.sizeDelta = new Vector2((float)value <= 0 ? transform.parent.GetComponent<RectTransform>().rect.width + (float)value : (float)value, rect.sizeDelta.y);
		} else if (keys[offset].Equals("height")) {
			UnityEngine.UI.ContentSizeFitter fit = GetComponent<UnityEngine.UI.ContentSizeFitter>();
			if (fit != null) {
				fit.verticalFit = UnityEngine.UI.ContentSizeFitter.FitMode.Unconstrained;
			}
			RectTransform rect = GetComponent<RectTransform>();
			rect.sizeDelta = new Vector2(rect.sizeDelta.x, (float)value <= 0 ? transform.parent.GetComponent<RectTransform>().rect.height + (float)value : (float)value);
		} else if (keys[offset].Equals("align")) {
			string str = value.ToString().ToLower();
			RectTransform rect = GetComponent<RectTransform>();
			// "l" or "r" picks the x side and "t" or "b" picks the y side, with the center
			// otherwise. For example, "rb" puts pivot and anchors at (1, 0).
			rect.pivot = new Vector2(str.Contains("l") ? 0 : (str.Contains("r") ? 1 : 0.5f), str.Contains("t") ? 1 : (str.Contains("b") ? 0 : 0.5f));
			rect.anchorMin = rect.pivot;
			rect.anchorMax = rect.pivot;
			rect.anchoredPosition = new Vector2(0, 0);
		} else if (keys[offset].Equals("calign")) {
			string str = value.ToString().ToLower();
			GetComponent<UnityEngine.UI.LayoutGroup>().childAlignment = str.Equals("lt") ? TextAnchor.UpperLeft : (str.Equals("t") ? TextAnchor.UpperCenter : (str.Equals("rt") ? TextAnchor.UpperRight : (str.Equals("l") ? TextAnchor.MiddleLeft : (str.Equals("r") ? TextAnchor.MiddleRight : (str.Equals("lb") ? TextAnchor.LowerLeft : (str.Equals("b") ? TextAnchor.LowerCenter : (str.Equals("rb") ? TextAnchor.LowerRight : TextAnchor.MiddleCenter)))))));
		} else if (keys[offset].Equals("spacing")) {
			GetComponent<UnityEngine.UI.GridLayoutGroup>().spacing = new Vector2((float)value, (float)value);
		} else {
			Transform tr = contentNode == null ? null : contentNode.transform.Find(keys[offset]);
			if (tr != null) {
				if (offset == keys.Length - 1) {
					Debug.Log($"Destroy GUINode {tr.name}");
					// Renamed first because Destroy waits until the end of the frame, so a later
					// Find of this name in the same frame skips the dying object.
					tr.gameObject.name = "ToDestroy";
					Destroy(tr.gameObject);
					// A null value only deletes the child; a map value goes on to rebuild it
					// below.
					if (value == null) return;
				} else {
					tr.GetComponent<GUINode>().Set(keys, offset + 1, index, value);
					return;
				}
			}
			if (value is ValueMap) {
				Debug.Log("Create GUINode");
				object prefix = Props.Get("gui", null);
				// The "gui" property, when set, prefixes the prefab path. Without a match the bare
				// type name is tried, and if neither loads, nothing is created.
				GameObject prefab = Resources.Load((prefix != null ? prefix : "") + ((ValueMap)value)["type"].ToString()) as GameObject;
				if (prefab == null) {
					if (prefix != null) prefab = Resources.Load(((ValueMap)value)["type"].ToString()) as GameObject;
					if (prefab == null) return;
				}
				GameObject node = Instantiate(prefab);
				Debug.Log($"Instantiate GUINode {contentNode.transform}");
				node.name = keys[offset];
				node.transform.SetParent(contentNode.transform, false);
				if (index != -1) node.transform.SetSiblingIndex(index);
				GUINode child = node.GetComponent<GUINode>();
				foreach (KeyValuePair<string, object> entry in (ValueMap)value) {
					// Each entry is set as a one-key path, so nested maps create grandchildren the
					// same way.
					child.Set(new string[] { entry.Key }, 0, -1, entry.Value);
				}
				if (node.transform.parent is RectTransform && node.transform.parent.GetComponent<UnityEngine.UI.ContentSizeFitter>() != null) {
					// Parents sized by a ContentSizeFitter are passed to AddUIRebuild so that
					// their layout takes in the new child.
					Main.instance.AddUIRebuild((RectTransform)node.transform.parent);
				}
			}
		}
	}

	public string GetId() {
		string id = name;
		// Only ancestors with a GUINode add a segment: canvas > menu (GUINode) > panel (none) > ok
		// gives "menu.ok". The node must sit under the canvas for the walk to end.
		for (Transform parent = transform.parent; parent != Main.instance.canvas.transform; parent = parent.parent) {
			if (parent.GetComponent<GUINode>() != null) id = parent.name + "." + id;
		}
		return id;
	}

	protected IEnumerator LoadImage(object obj, string name) {
		// "icons:3" loads the sprite set "icons" and takes sprite 3, while a name ending in ".png"
		// takes the whole texture.
		string[] names = name.Split(':');
		yield return Loader.Load(names[0]);
		Sprite sprite;
		if (name.EndsWith(".png")) {
			Texture2D tex = (Texture2D)Loader.Get(name);
			if (tex != null) tex.filterMode = SpriteData.antialiasing ? FilterMode.Bilinear : FilterMode.Point;
			sprite = tex == null ? null : Sprite.Create(tex, new Rect(0.0f, 0.0f, tex.width, tex.height), new Vector2(0.5f, 0.5f));
		} else {
			sprite = ((SpriteData)Loader.Get(names[0])).GetSprite(int.Parse(names[1]));
		}
		// Unity's null check catches a node destroyed while its image was loading.
		if (this != null) {
			if (obj is UnityEngine.UI.Image) {
				UnityEngine.UI.Image img = (UnityEngine.UI.Image)obj;
				img.sprite = sprite;
				img.enabled = sprite != null;
				if (sprite != null) {
					OnLoadImage(img);
				}
			} else if (obj is UnityEngine.UI.Dropdown.OptionData) {
				Debug.Log($"DROPDOWN LOADED {sprite}");
				((UnityEngine.UI.Dropdown.OptionData)obj).image = sprite;
				if (sprite != null) {
					OnLoadImage(null);
				}
			} else if (obj is string) {
				UnityEngine.UI.Dropdown dropdown = valueNode.GetComponent<UnityEngine.UI.Dropdown>();
				if (dropdown != null) {
					for (int i = 0; i < dropdown.options.Count; i++) {
						if (dropdown.options[i].image == null) {
							dropdown.options[i].image = sprite;
							if (dropdown.value == i) {
								dropdown.captionImage.sprite = sprite;
								dropdown.captionImage.enabled = true;
							}
							yield break;
						}
					}
					dropdown.options.Add(new UnityEngine.UI.Dropdown.OptionData(sprite));
					if (dropdown.options.Count == 1) {
						dropdown.captionImage.sprite = sprite;
						dropdown.captionImage.enabled = true;
					}
				}
			}
		}
	}

	protected virtual void OnLoadImage(UnityEngine.UI.Image img) {
	}

}
