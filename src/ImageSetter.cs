/*
 * Loads the image named by the "image" key into this object's Image. As an IGUISetter it claims
 * that key before GUINode sees it, and after loading it can size the rect from the sprite.
 */
using System.Collections;
using UnityEngine;

public class ImageSetter : MonoBehaviour, IGUISetter {

	public bool setHeight = true;
	
	public bool Set(string[] keys, int offset, int index, object value) {
		if (keys[offset].Equals("image")) {
			UnityEngine.UI.Image image = GetComponent<UnityEngine.UI.Image>();
			Debug.Log($"ImageSetter.Set {image} {value}");
			Main.instance.StartCoroutine(LoadImage(image, (string)value));
			return true;
		} else {
			return false;
		}
	}

	protected IEnumerator LoadImage(object obj, string name) {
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
		// The coroutine runs on Main.instance, so this object may be gone by now.
		if (this != null) {
			UnityEngine.UI.Image img = (UnityEngine.UI.Image)obj;
			img.sprite = sprite;
			img.enabled = sprite != null;
			if (sprite != null) {
				OnLoadImage(img);
			}
		}
	}

	protected virtual void OnLoadImage(UnityEngine.UI.Image img) {
		if (setHeight) {
			UnityEngine.UI.HorizontalOrVerticalLayoutGroup group = img.transform.parent.GetComponent<UnityEngine.UI.HorizontalOrVerticalLayoutGroup>();
			RectTransform rect = img.GetComponent<RectTransform>();
			if (group != null && group.childControlWidth) {
				// When the layout group controls width, height follows the sprite's aspect: a
				// width of 100 and a 40×20 sprite give a height of 50.
				rect.sizeDelta = new Vector2(rect.sizeDelta.x, rect.sizeDelta.x * img.sprite.rect.height / img.sprite.rect.width);
			} else {
				// Otherwise the size is the pixel size times 16 over the scale, with the scale
				// capped at 32: a 32×32 sprite gives 32 at scale 16 and 16 at scale 64.
				rect.sizeDelta = img.sprite.rect.size * 16f / System.Math.Min(32f, SpriteData.scale);
			}
		}
	}
	
}
