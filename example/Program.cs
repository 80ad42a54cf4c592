// The start: it plays the Unity player's part for the scripts in src/ on the engine's stand-in. It
// builds the scene and the prefabs, runs the frames and applies the user's commands from standard input.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Runs the scripts as a host would: Setup registers a scene builder and prefab factories, then a
/// background thread queues lines from standard input while the main thread drains that queue
/// through Apply, runs one Engine.Frame with the real elapsed seconds and sleeps out the rest of
/// the frame, until Application.quitRequested is set. Apply splits a command, resolves its target
/// through Find, which walks dotted names down from Main.instance.canvas, and imitates pointer or
/// key input by calling handlers or Input.Tap directly. Commands run between frames on the main
/// thread, and a failing command is printed without stopping the loop.
/// </summary>
public static class Game {

	/// <summary>
	/// Filled by the reader thread and drained by the main thread, so the two share it without a
	/// lock.
	/// </summary>
	static readonly ConcurrentQueue<string> commands = new ConcurrentQueue<string>();

	public static void Main() {
		Setup();
		// Console.ReadLine blocks, so reading runs on its own thread; being a background thread,
		// it does not keep the process alive after the loop ends, and end of input ends only this
		// thread, not the game.
		new Thread(() => {
			string line;
			while ((line = Console.ReadLine()) != null) commands.Enqueue(line);
		}) { IsBackground = true }.Start();
		var clock = Stopwatch.StartNew();
		double last = 0;
		while (!Application.quitRequested) {
			// Every command queued so far is applied before the frame, so commands never
			// interleave with a frame's scripts.
			while (commands.TryDequeue(out var command)) {
				try {
					Apply(command);
				} catch (Exception e) {
					Console.WriteLine("Can't " + command + ": " + e.Message);
				}
			}
			double now = clock.Elapsed.TotalSeconds;
			// The frame gets the real seconds since the previous one: if the last frame began at
			// 1.000 s and this one at 1.020 s, it is given 0.02.
			Engine.Frame((float)(now - last));
			last = now;
			// Milliseconds per frame by integer division: the default targetFrameRate of -1 falls
			// back to 60, giving 16 ms, and a rate of 30 gives 33.
			int frame = 1000 / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
			// Sleeps what is left after Engine.Frame alone, as now was read after the commands
			// ran: a frame that took 10 of 16 ms sleeps 6, and one over budget sleeps 0.
			Thread.Sleep(Math.Max(0, frame - (int)((clock.Elapsed.TotalSeconds - now) * 1000)));
		}
	}

	/// <summary>
	/// Registers the scene and the prefabs and loads the scene at the end of the next frame.
	/// </summary>
	public static void Setup() {
		Engine.RegisterScene("Main", BuildScene);
		// Each factory runs anew on every Instantiate, and Engine.Build holds back Awake until it
		// returns, so fields set here are in place when the components wake.
		Resources.Register("Text", () => {
			var go = Node("Text", typeof(Text), typeof(TextSetter));
			go.AddComponent<TextNode>().valueNode = go;
			return go;
		});
		Resources.Register("Button", () => {
			var go = Node("Button", typeof(Image), typeof(Button));
			go.AddComponent<ButtonNode>().valueNode = Child(go, "Text", typeof(Text));
			return go;
		});
		Resources.Register("Input", () => {
			var go = Node("Input", typeof(InputField));
			go.GetComponent<InputField>().placeholder = Child(go, "Placeholder", typeof(Text)).GetComponent<Text>();
			var node = go.AddComponent<InputNode>();
			node.valueNode = go;
			go.GetComponent<InputField>().onValueChanged.AddListener(_ => node.OnChange());
			return go;
		});
		Resources.Register("Dropdown", () => {
			var go = Node("Dropdown", typeof(Dropdown));
			var dropdown = go.GetComponent<Dropdown>();
			dropdown.captionImage = Child(go, "Caption", typeof(Image)).GetComponent<Image>();
			var node = go.AddComponent<DropdownNode>();
			node.valueNode = go;
			dropdown.onValueChanged.AddListener(_ => node.OnChange());
			return go;
		});
		Resources.Register("Number", () => {
			var go = Node("Number", typeof(InputField));
			var node = go.AddComponent<Number>();
			node.valueNode = go;
			go.GetComponent<InputField>().onValueChanged.AddListener(_ => node.OnChange());
			Child(go, "-").AddComponent<NumberButton>().delta = -1;
			Child(go, "+").AddComponent<NumberButton>().delta = 1;
			return go;
		});
		Resources.Register("ProgressBar", () => {
			var go = Node("ProgressBar");
			go.AddComponent<ProgressBar>().contentNode = Child(go, "Bar", typeof(Image));
			return go;
		});
		Resources.Register("Menu", () => {
			var go = Node("Menu");
			var menu = go.AddComponent<MenuNode>();
			menu.contentNode = Child(go, "content", typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
			menu.back = Child(go, "back", typeof(Image), typeof(Button));
			menu.back.GetComponent<Button>().onClick.AddListener(menu.OnClickBack);
			menu.back.SetActive(false);
			Child(go, "close", typeof(Image), typeof(Button)).GetComponent<Button>().onClick.AddListener(menu.OnClickClose);
			return go;
		});
		Resources.Register("Image", () => {
			var go = Node("Image", typeof(Image), typeof(ImageSetter));
			go.AddComponent<GUINode>().valueNode = go;
			return go;
		});
		Resources.Register("Panel", () => {
			var go = Node("Panel", typeof(Image), typeof(GridLayoutGroup), typeof(ContentSizeFitter));
			var node = go.AddComponent<GUINode>();
			node.contentNode = node.valueNode = go;
			return go;
		});
		Resources.Register("Scroll", () => {
			var go = Node("Scroll", typeof(ScrollRect));
			var content = Child(go, "content", typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
			go.AddComponent<GUINode>().contentNode = content;
			go.AddComponent<ScrollDown>();
			var fitter = go.AddComponent<GUIFitter>();
			fitter.source = content;
			fitter.maxHeight = Screen.height;
			return go;
		});
		Resources.Register("Stack", () => {
			var go = Node("Stack");
			go.AddComponent<Stack>().contentNode = go;
			return go;
		});
		Resources.Register("LifeBar", () => {
			var go = Node("LifeBar");
			var bar = Child(go, "bar", typeof(Image));
			((RectTransform)bar.transform).sizeDelta = new Vector2(64, 6);
			go.AddComponent<LifeBar>().bar = (RectTransform)bar.transform;
			return go;
		});
		// This only names the scene; BuildScene runs at the end of the first Engine.Frame, so the
		// scene does not exist for commands applied before that frame.
		SceneManager.LoadScene("Main");
	}

	static void BuildScene() {
		var main = new GameObject("Main", typeof(AudioSource));
		var camera = new GameObject("Camera", typeof(Camera));
		camera.transform.position = new Vector3(0, 0, WorldCamera.DIST);
		var canvas = Node("Canvas", typeof(Canvas), typeof(CanvasScaler));
		((RectTransform)canvas.transform).sizeDelta = new Vector2(Screen.width, Screen.height);
		canvas.AddComponent<GUINode>().contentNode = canvas;
		var loading = Child(canvas, "Loading").AddComponent<LoadingScreen>();
		loading.fg = Child(loading.gameObject, "fg").AddComponent<SpritePlayerImage>();
		// Main's Awake waits until BuildScene returns, because the scene is built through
		// Engine.Build, so it sees every field set below.
		var script = main.AddComponent<Main>();
		script.worldCamera = camera.AddComponent<WorldCamera>();
		script.loadingScreen = loading;
		script.canvas = canvas.GetComponent<Canvas>();
		script.audioSource = main.GetComponent<AudioSource>();
		script.defaultMaterial = new Material { name = "Default" };
		script.hideBigMaterial = new Material { name = "HideBig" };
		script.hideSmallMaterial = new Material { name = "HideSmall" };
	}

	static GameObject Node(string name, params Type[] types) => new GameObject(name, types.Prepend(typeof(RectTransform)).ToArray());

	static GameObject Child(GameObject parent, string name, params Type[] types) {
		var go = Node(name, types);
		go.transform.SetParent(parent.transform, false);
		return go;
	}

	/// <summary>
	/// One command of the user: click, press or release ID; type ID TEXT; choose ID N; key NAME; show.
	/// An ID is dotted names from the canvas down, each found below the one before.
	/// </summary>
	public static void Apply(string command) {
		// At most three parts, so the text of a type command keeps its spaces: "type Form.Name
		// hello big world" gives type, Form.Name and "hello big world".
		var words = command.Trim().Split(' ', 3);
		// key takes a key name, not an ID, and show takes nothing; a command that needs a target
		// but has none gets null here and fails when it is used, which Main reports.
		var target = words.Length > 1 && words[0] != "key" ? Find(words[1]) : null;
		switch (words[0]) {
			case "click":
				Press(target);
				Release(target);
				break;
			case "press":
				Press(target);
				break;
			case "release":
				Release(target);
				break;
			case "type":
				var field = target.GetComponent<InputField>();
				field.Select();
				field.text = words.Length > 2 ? words[2] : "";
				break;
			case "choose":
				target.GetComponent<Dropdown>().value = int.Parse(words[2]);
				break;
			case "key":
				// Key names match without regard to case: "key return" taps KeyCode.Return.
				Input.Tap(Enum.Parse<KeyCode>(words[1], true));
				break;
			case "show":
				Engine.Print();
				break;
			default:
				throw new ArgumentException("commands are click, press, release, type, choose, key and show");
		}
	}

	public static GameObject Find(string id) {
		var found = global::Main.instance.canvas.transform;
		foreach (var name in id.Split('.'))
			found = Below(found, name) ?? throw new ArgumentException("no " + name + " in " + id);
		return found.gameObject;
	}

	/// <summary>
	/// Checks all direct children first, then searches each child's subtree in order, so the first
	/// subtree holding the name wins even over a shallower match in a later one; inactive objects
	/// are searched too.
	/// </summary>
	static Transform Below(Transform parent, string name) {
		for (int i = 0; i < parent.childCount; i++)
			if (parent.GetChild(i).name == name) return parent.GetChild(i);
		for (int i = 0; i < parent.childCount; i++) {
			var found = Below(parent.GetChild(i), name);
			if (found != null) return found;
		}
		return null;
	}

	static void Press(GameObject target) {
		// Marks the target as selected, or clears the selection when it has no Selectable.
		Selectable.selected = target.GetComponent<Selectable>();
		foreach (var handler in target.GetComponents<IPointerDownHandler>()) handler.OnPointerDown(new PointerEventData());
	}

	static void Release(GameObject target) {
		foreach (var handler in target.GetComponents<IPointerUpHandler>()) handler.OnPointerUp(new PointerEventData());
		foreach (var handler in target.GetComponents<IPointerClickHandler>()) handler.OnPointerClick(new PointerEventData());
	}
}
