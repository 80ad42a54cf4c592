// A stand-in for the Unity engine's UI, not Unity itself: the widgets are data that the scripts set and
// the scene print shows. There is no layout engine and no rendering.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;

namespace UnityEngine.Events {
	public class UnityEvent {
		event Action listeners;
		public void AddListener(Action call) => listeners += call;
		public void Invoke() => listeners?.Invoke();
	}

	public class UnityEvent<T> {
		event Action<T> listeners;
		public void AddListener(Action<T> call) => listeners += call;
		public void Invoke(T arg) => listeners?.Invoke(arg);
	}
}

namespace UnityEngine.EventSystems {
	public class PointerEventData {
	}

	public interface IEventSystemHandler { }
	public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData data); }
	public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData data); }
	public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData data); }
	public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData data); }
}

namespace UnityEngine {
	public class Canvas : Behaviour {
	}
}

namespace UnityEngine.UI {

	public class CanvasScaler : MonoBehaviour {
		public float scaleFactor = 1;
		internal override string Describe() => $"scale {scaleFactor}";
	}

	public class Graphic : MonoBehaviour {
		public Color color = Color.white;
	}

	public class Text : Graphic {
		public string text = "";
		public TextAnchor alignment;
		internal override string Describe() => $"text \"{text}\"{(color.a < 1 ? $" alpha {color.a:0.##}" : "")}";
	}

	public class Image : Graphic {
		public enum Type { Simple, Sliced, Tiled, Filled }
		public enum FillMethod { Horizontal, Vertical }
		public enum OriginHorizontal { Left, Right }

		public Sprite sprite;
		public Type type;
		public FillMethod fillMethod;
		public int fillOrigin;
		public float fillAmount = 1;
		public bool preserveAspect;
		internal override string Describe() => !enabled || sprite == null && type != Type.Filled ? null : $"image {sprite?.ToString() ?? "none"}{(type == Type.Filled ? $" fill {fillAmount:0.##}" : "")}";
	}

	public class Selectable : MonoBehaviour {
		static readonly List<Selectable> all = new List<Selectable>();
		// The object that has the focus; the start moves it on a click.
		public static Selectable selected;

		/// <summary>
		/// Every instance joins the list when it is built and leaves only when it compares equal to
		/// null, unlike Unity, which adds and removes on enable and disable.
		/// </summary>
		public Selectable() { all.Add(this); }
		public static Selectable[] allSelectablesArray {
			get {
				all.RemoveAll(s => s == null);
				return all.Where(s => s.enabled && s.gameObject.activeInHierarchy).ToArray();
			}
		}
		public void Select() => selected = this;
	}

	public class Button : Selectable, IPointerClickHandler {
		public UnityEvent onClick = new UnityEvent();
		/// <summary>
		/// Invokes onClick even for a disabled or inactive button, unlike Unity, which ignores a
		/// click on a button that is not active and interactable.
		/// </summary>
		public void OnPointerClick(PointerEventData data) => onClick.Invoke();
	}

	public class InputField : Selectable {
		public enum ContentType { Standard, Password }

		string value = "";
		public Graphic placeholder;
		public ContentType contentType;
		public UnityEvent<string> onValueChanged = new UnityEvent<string>();

		public string text {
			get => value;
			set {
				if (this.value == value) return;
				this.value = value;
				onValueChanged.Invoke(value);
			}
		}

		public bool isFocused => selected == this;
		public void ActivateInputField() => Select();
		internal override string Describe() => $"input \"{(contentType == ContentType.Password ? new string('*', value.Length) : value)}\"{(isFocused ? " focused" : "")}";
	}

	public class Dropdown : Selectable {
		public class OptionData {
			public string text;
			public Sprite image;
			public OptionData(string text) { this.text = text; }
			public OptionData(Sprite image) { this.image = image; }
		}

		int selectedIndex;
		public List<OptionData> options = new List<OptionData>();
		public Image captionImage;
		public UnityEvent<int> onValueChanged = new UnityEvent<int>();

		public int value {
			get => selectedIndex;
			set {
				// Any index is stored as given, unlike Unity, which clamps the value to the range
				// of the options.
				if (selectedIndex == value) return;
				selectedIndex = value;
				onValueChanged.Invoke(value);
			}
		}

		public void ClearOptions() { options.Clear(); selectedIndex = 0; }
		public void AddOptions(List<string> list) => options.AddRange(list.Select(s => new OptionData(s)));
		internal override string Describe() => $"options [{string.Join(", ", options.Select(o => o.text ?? o.image?.ToString()))}] value {value}";
	}

	public class ContentSizeFitter : MonoBehaviour {
		public enum FitMode { Unconstrained, MinSize, PreferredSize }
		public FitMode horizontalFit = FitMode.PreferredSize, verticalFit = FitMode.PreferredSize;
	}

	public class LayoutGroup : MonoBehaviour {
		public TextAnchor childAlignment;
	}

	public class GridLayoutGroup : LayoutGroup {
		public Vector2 spacing;
	}

	public class HorizontalOrVerticalLayoutGroup : LayoutGroup {
		public bool childControlWidth = true;
	}

	public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup {
	}

	public class ScrollRect : MonoBehaviour {
		public Vector2 normalizedPosition = new Vector2(0, 1);
	}

	public static class LayoutRebuilder {
		// No layout engine: nothing to rebuild.
		public static void ForceRebuildLayoutImmediate(RectTransform rect) {
		}
	}
}
