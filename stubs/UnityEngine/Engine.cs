// A stand-in for the Unity engine, not Unity itself: objects, components, the frame loop, scenes,
// resources, prefs, input and the scene print that stands in for rendering. Only what the scripts
// in src/ and the start program call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine {

	public class Object {
		internal bool destroyed;
		string objectName = "";
		public virtual string name { get => objectName; set => objectName = value; }

		static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
		// As in Unity, a destroyed object compares equal to null.
		public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
		public static bool operator !=(Object a, Object b) => !(a == b);
		public override bool Equals(object other) => ReferenceEquals(this, other);
		public override int GetHashCode() => base.GetHashCode();
		public override string ToString() => name;

		public static void Destroy(Object obj) { if (!ReferenceEquals(obj, null)) Engine.destroyQueue.Add(obj); }

		// A prefab from Resources builds a fresh copy through the factory the start registered.
		public static T Instantiate<T>(T original) where T : Object => (T)(Object)Engine.Build(((GameObject)(Object)original).factory);
	}

	public class GameObject : Object {
		internal readonly List<Component> components = new List<Component>();
		internal Func<GameObject> factory;
		bool active = true;

		public GameObject(string name = "GameObject", params Type[] types) {
			this.name = name;
			Attach(types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
			foreach (var type in types.Where(t => !typeof(Transform).IsAssignableFrom(t)))
				AddComponent(type);
			Engine.objects.Add(this);
		}

		internal GameObject(string name, Func<GameObject> factory) { this.name = name; this.factory = factory; }

		public Transform transform => (Transform)components[0];
		public bool activeSelf => active;
		public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
		/// <summary>
		/// This stub only sets the flag, whereas Unity also sends OnEnable or OnDisable to the
		/// object's behaviours.
		/// </summary>
		public void SetActive(bool value) => active = value;

		Component Attach(Component c) {
			c.gameObject = this;
			components.Add(c);
			return c;
		}

		public Component AddComponent(Type type) {
			var c = Attach((Component)Activator.CreateInstance(type));
			// Awake is sent here even on an inactive object, whereas Unity waits until the object
			// becomes active.
			if (c is MonoBehaviour b) Engine.Awake(b);
			return c;
		}

		public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
		public T GetComponent<T>() => GetComponents<T>().FirstOrDefault();
		public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
		public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

		public T[] GetComponentsInChildren<T>() {
			var list = new List<T>(GetComponents<T>());
			foreach (var child in transform.children)
				if (child.gameObject.active)
					list.AddRange(child.gameObject.GetComponentsInChildren<T>());
			return list.ToArray();
		}
	}

	public class Component : Object {
		public GameObject gameObject { get; internal set; }
		public Transform transform => gameObject.transform;
		public override string name { get => gameObject.name; set => gameObject.name = value; }
		public T GetComponent<T>() => gameObject.GetComponent<T>();
		public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
		public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
		// What the scene print shows of this component, or null.
		internal virtual string Describe() => null;
	}

	public class Behaviour : Component {
		public bool enabled = true;
	}

	public class MonoBehaviour : Behaviour {
		internal bool started;

		public Coroutine StartCoroutine(IEnumerator routine) {
			var coroutine = new Coroutine(this, routine);
			Engine.coroutines.Add(coroutine);
			try {
				coroutine.Step();
			} catch (Exception e) {
				// As in Unity, the exception is logged and the coroutine ends.
				Debug.LogException(e);
				Engine.coroutines.Remove(coroutine);
			}
			return coroutine;
		}
	}

	public class Transform : Component {
		Transform parentTransform;
		internal readonly List<Transform> children = new List<Transform>();
		/// <summary>
		/// A plain field in this stub, unrelated to the parent; in Unity position is the world
		/// position, combined from the parents' transforms.
		/// </summary>
		public Vector3 position;

		public Transform parent => parentTransform;
		public int childCount => children.Count;
		public Transform GetChild(int index) => children[index];
		public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);

		/// <summary>
		/// worldPositionStays is ignored here; in Unity, true adjusts the local values so that the
		/// world position stays the same.
		/// </summary>
		public void SetParent(Transform p, bool worldPositionStays = true) {
			parentTransform?.children.Remove(this);
			parentTransform = p;
			p?.children.Add(this);
		}

		public void SetSiblingIndex(int index) {
			if (parentTransform == null) return;
			parentTransform.children.Remove(this);
			parentTransform.children.Insert(Math.Min(index, parentTransform.children.Count), this);
		}

		public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
		internal override string Describe() => position.x != 0 || position.y != 0 || position.z != 0 ? $"at ({position.x}, {position.y}, {position.z})" : null;
	}

	public class RectTransform : Transform {
		public Vector2 anchoredPosition;
		public Vector2 sizeDelta;
		public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
		public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
		public Vector2 pivot = new Vector2(0.5f, 0.5f);

		// Stretched anchors add their share of the parent's size; there is no other layout.
		public Rect rect {
			get {
				var size = sizeDelta;
				if (parent is RectTransform p) {
					var ps = p.rect.size;
					size = new Vector2(size.x + ps.x * (anchorMax.x - anchorMin.x), size.y + ps.y * (anchorMax.y - anchorMin.y));
				}
				return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
			}
		}

		internal override string Describe() => $"at ({anchoredPosition.x}, {anchoredPosition.y}) size {rect.width}x{rect.height}";
	}

	public class YieldInstruction {
	}

	public class CustomYieldInstruction : YieldInstruction {
		public virtual bool keepWaiting => false;
	}

	public class WaitForSeconds : YieldInstruction {
		internal readonly float until;
		public WaitForSeconds(float seconds) { until = Time.time + seconds; }
	}

	public sealed class Coroutine : YieldInstruction {
		internal readonly MonoBehaviour owner;
		readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
		object waiting;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }
		internal bool done => stack.Count == 0;

		// Runs until the next yield that has to wait; a nested IEnumerator runs in place.
		internal void Step() {
			bool ready = waiting switch {
				WaitForSeconds w => Time.time >= w.until,
				AsyncOperation op => op.isDone,
				CustomYieldInstruction c => !c.keepWaiting,
				_ => true
			};
			if (!ready) return;
			while (stack.Count != 0) {
				var top = stack.Peek();
				if (!top.MoveNext()) { stack.Pop(); continue; }
				if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
				waiting = top.Current;
				return;
			}
		}
	}

	public static class Time {
		public static float time;
		public static float deltaTime;
		public static float timeScale = 1;
		public static float realtimeSinceStartup;
	}

	public enum SystemLanguage { English, Russian, Ukrainian, Unknown }

	public static class Application {
		public static int targetFrameRate = -1;
		// Set by Quit: the start's loop ends when it is.
		public static bool quitRequested;
		/// <summary>
		/// A fixed value in this stub; Unity takes it from the player settings.
		/// </summary>
		public static string version = "1.0";
		public static SystemLanguage systemLanguage = SystemLanguage.English;
		public static string dataPath => Path.Combine(AppContext.BaseDirectory, "Data");
		public static void Quit() => quitRequested = true;
		// The browser's stand-in: the address goes to standard output.
		public static void OpenURL(string url) => Console.WriteLine("Open URL " + url);
	}

	public class Logger {
		public bool logEnabled = true;
	}

	public static class Debug {
		public static readonly Logger unityLogger = new Logger();
		static void Write(string s) { if (unityLogger.logEnabled) Console.Error.WriteLine(s); }
		public static void Log(object message) => Write(message?.ToString());
		public static void LogError(object message) => Write("Error: " + message);
		public static void LogException(Exception e) => Write(e.ToString());
	}

	public enum ScreenOrientation { Portrait, PortraitUpsideDown, LandscapeLeft, LandscapeRight, AutoRotation }

	public static class Screen {
		/// <summary>
		/// Fixed sizes in this stub; in Unity they come from the actual display.
		/// </summary>
		public static int width = 720;
		public static int height = 1280;
		public static ScreenOrientation orientation = ScreenOrientation.Portrait;
	}

	public static class SystemInfo {
		public static string deviceUniqueIdentifier => Environment.MachineName;
	}

	// Strings kept in a text file in the working directory, one "key=value" a line.
	public static class PlayerPrefs {
		const string FILE = "prefs.txt";
		static Dictionary<string, string> prefs;

		static Dictionary<string, string> Prefs => prefs ??= File.Exists(FILE)
			? File.ReadAllLines(FILE).Where(l => l.Contains('=')).ToDictionary(l => l.Substring(0, l.IndexOf('=')), l => l.Substring(l.IndexOf('=') + 1))
			: new Dictionary<string, string>();

		public static bool HasKey(string key) => Prefs.ContainsKey(key);
		public static string GetString(string key) => Prefs.TryGetValue(key, out var v) ? v : "";
		public static void SetString(string key, string value) => Prefs[key] = value;
		public static void DeleteKey(string key) => Prefs.Remove(key);
		/// <summary>
		/// Values reach the file only through Save in this stub; Unity also writes them when the
		/// application quits.
		/// </summary>
		public static void Save() => File.WriteAllLines(FILE, Prefs.Select(p => p.Key + "=" + p.Value));
	}

	public enum KeyCode {
		None, Backspace, Tab, Return, Escape, Space,
		Alpha0, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
		A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
		UpArrow, DownArrow, RightArrow, LeftArrow, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
		RightShift, LeftShift, RightControl, LeftControl
	}

	public static class Input {
		static HashSet<KeyCode> down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>(), next = new HashSet<KeyCode>();

		// Fed by the start: the key is down in the next frame and up in the one after.
		public static void Tap(KeyCode key) => next.Add(key);
		internal static void NextFrame() { up = down; down = next; next = new HashSet<KeyCode>(); }

		public static bool GetKeyDown(KeyCode key) => down.Contains(key);
		public static bool GetKeyDown(string name) => Enum.TryParse(name, true, out KeyCode key) && down.Contains(key);
		public static bool GetKeyUp(KeyCode key) => up.Contains(key);
	}

	public static class Resources {
		static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

		// The start registers each prefab under its path; Instantiate builds copies through it.
		public static void Register(string path, Func<GameObject> factory) => prefabs[path] = new GameObject(path, factory);

		public static Object Load(string path) => Load<Object>(path);

		// Files come from the Resources folder beside the program: NAME.bytes or NAME.png.
		public static T Load<T>(string path) where T : Object {
			if (prefabs.TryGetValue(path, out var prefab)) return prefab as T;
			var file = Path.Combine(AppContext.BaseDirectory, "Resources", path);
			if (typeof(T) == typeof(Texture2D) && File.Exists(file + ".png")) {
				var texture = new Texture2D(2, 2);
				texture.LoadImage(File.ReadAllBytes(file + ".png"));
				return texture as T;
			}
			return File.Exists(file + ".bytes") ? new TextAsset { bytes = File.ReadAllBytes(file + ".bytes") } as T : null;
		}
	}

	public class Camera : Behaviour {
		public float fieldOfView = 60;
		/// <summary>
		/// This stub takes the first active object with a Camera, even a disabled one, whereas
		/// Unity picks an enabled camera tagged MainCamera.
		/// </summary>
		public static Camera main => Engine.objects.Where(o => o.activeInHierarchy).Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null);
		internal override string Describe() => $"camera fov {fieldOfView:0.##}";
	}

	// The host's side: one call runs one frame, another prints the scene.
	public static class Engine {
		internal static readonly List<GameObject> objects = new List<GameObject>();
		internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
		internal static readonly List<Object> destroyQueue = new List<Object>();
		static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
		static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
		static List<MonoBehaviour> pendingAwake;
		internal static string activeScene = "", sceneToLoad;

		public static void RegisterScene(string name, Action build) => scenes[name] = build;

		// Awake waits until a prefab or scene is built, as its fields are set by then.
		internal static GameObject Build(Func<GameObject> factory) {
			var outer = pendingAwake;
			pendingAwake = new List<MonoBehaviour>();
			var result = factory();
			var awake = pendingAwake;
			pendingAwake = outer;
			awake.ForEach(b => Send(b, "Awake"));
			return result;
		}

		internal static void Awake(MonoBehaviour b) {
			if (pendingAwake != null) pendingAwake.Add(b);
			else Send(b, "Awake");
		}

		static void Send(MonoBehaviour b, string message) {
			var type = b.GetType();
			if (!messages.TryGetValue((type, message), out var method)) {
				for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
					method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				messages[(type, message)] = method;
			}
			try {
				method?.Invoke(b, null);
			} catch (TargetInvocationException e) {
				Debug.LogException(e.InnerException);
			}
		}

		static List<MonoBehaviour> Active() => objects.Where(o => o.activeInHierarchy).SelectMany(o => o.GetComponents<MonoBehaviour>()).Where(b => b.enabled).ToList();

		public static void Frame(float deltaTime) {
			Input.NextFrame();
			Time.deltaTime = deltaTime * Time.timeScale;
			Time.time += Time.deltaTime;
			Time.realtimeSinceStartup += deltaTime;
			foreach (var b in Active().Where(b => !b.started)) {
				b.started = true;
				Send(b, "Start");
			}
			foreach (var b in Active().Where(b => b.started && !b.destroyed)) Send(b, "Update");
			foreach (var b in Active().Where(b => b.started && !b.destroyed)) Send(b, "LateUpdate");
			// Coroutines step after LateUpdate in this stub and keep stepping while their owner is
			// disabled or inactive; Unity steps most of them after Update, before LateUpdate, and
			// stops them when the object is deactivated.
			foreach (var c in coroutines.ToList()) {
				if (c.owner.destroyed) coroutines.Remove(c);
				else {
					try {
						c.Step();
					} catch (Exception e) {
						Debug.LogException(e);
						coroutines.Remove(c);
					}
					if (c.done) coroutines.Remove(c);
				}
			}
			foreach (var o in destroyQueue.ToList()) Remove(o);
			destroyQueue.Clear();
			if (sceneToLoad != null) {
				objects.Where(o => o.transform.parent == null).ToList().ForEach(Remove);
				coroutines.Clear();
				activeScene = sceneToLoad;
				sceneToLoad = null;
				Build(() => { scenes[activeScene](); return null; });
			}
		}

		static void Remove(Object o) {
			if (o.destroyed) return;
			if (o is GameObject g) {
				var t = g.transform;
				t.children.ToList().ForEach(child => Remove(child.gameObject));
				g.components.ToList().ForEach(Remove);
				t.SetParent(null);
				objects.Remove(g);
			} else if (o is Component c) {
				if (c is MonoBehaviour b) Send(b, "OnDestroy");
				if (!(c is Transform)) c.gameObject.components.Remove(c);
			}
			o.destroyed = true;
		}

		// The screen's stand-in: every active object by name, indented by depth, with what it shows.
		public static void Print(TextWriter writer = null) {
			writer ??= Console.Out;
			foreach (var o in objects.Where(o => o.transform.parent == null)) Print(writer, o, 0);
		}

		static void Print(TextWriter writer, GameObject o, int depth) {
			if (!o.activeSelf) return;
			var shown = o.components.Select(c => c.Describe()).Where(s => s != null);
			writer.WriteLine(new string(' ', depth * 2) + string.Join(" ", shown.Prepend(o.name)));
			foreach (var child in o.transform.children) Print(writer, child.gameObject, depth + 1);
		}
	}

	public struct Vector2 {
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public static Vector2 operator *(Vector2 v, float f) => new Vector2(v.x * f, v.y * f);
		public static Vector2 operator /(Vector2 v, float f) => new Vector2(v.x / f, v.y / f);
	}

	public struct Vector3 {
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
	}

	public struct Rect {
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
		public Vector2 size => new Vector2(width, height);
	}

	public struct Color {
		public float r, g, b, a;
		public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
		public static Color white => new Color(1, 1, 1);
	}

	public static class ColorUtility {
		// "#RRGGBB", "#RRGGBBAA" or a colour name.
		public static bool TryParseHtmlString(string s, out Color color) {
			color = Color.white;
			uint v;
			// Only the six- and eight-digit forms are accepted here; Unity also accepts #RGB and
			// #RGBA.
			if (s.StartsWith("#") && (s.Length == 7 || s.Length == 9) && uint.TryParse(s.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out v)) {
				if (s.Length == 7) v = v << 8 | 0xff;
			} else {
				// This stub accepts any name System.Drawing knows, whereas Unity accepts only a
				// short fixed list of colour names.
				var known = System.Drawing.Color.FromName(s);
				if (!known.IsKnownColor) return false;
				v = (uint)known.ToArgb() << 8 | known.A;
			}
			color = new Color((v >> 24) / 255f, (v >> 16 & 0xff) / 255f, (v >> 8 & 0xff) / 255f, (v & 0xff) / 255f);
			return true;
		}
	}

	public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

	public static class Mathf {
		public const float Rad2Deg = (float)(180 / Math.PI);
		public static float Atan(float f) => (float)Math.Atan(f);
		public static float Min(float a, float b) => Math.Min(a, b);
	}
}

namespace UnityEngine.SceneManagement {
	public struct Scene {
		public string name;
	}

	public static class SceneManager {
		// Takes effect at the end of the frame: every object goes and the scene is built again.
		public static void LoadScene(string name) => Engine.sceneToLoad = name;
		public static Scene GetActiveScene() => new Scene { name = Engine.activeScene };
	}
}
