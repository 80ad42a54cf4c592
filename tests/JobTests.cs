/*
 * Each test plays the server's part for one job through a Harness, which starts the scene, listens
 * on a local port and accepts the client's connection. A test sends packets with Send, which also
 * runs the frames that read them. It then checks the printed scene (Shown), component fields, or
 * the packets the client sends back (Receive, ReceiveGUI). Tests that fetch images, sheets or
 * sounds also start Assets, a local HTTP server that HOSTS routes srv.example to. The scripts keep
 * static state, so a test that changes such state (sprite scale, stored prefs) sets it back
 * itself.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Harness;

/// <summary>
/// One test a job of ../shared/JOBS.md, in its order.
/// </summary>
public class JobTests {

	[Fact]
	public void Start_ShowsLoadingAndSendsInit() {
		// With accept false, the loading screen is checked before the connection is taken, and the
		// test reads the init packet itself instead of the Harness doing it.
		using var server = new Harness(accept: false);
		Assert.Contains("fg at (0, 0) size 0x0 image 8x8", Shown);
		var map = new ValueMap();
		map.Read(server.Accept());
		Assert.Equal("127.0.0.1", map["host"]);
		Assert.Equal(server.port, map["port"]);
		Assert.Equal(("1.0", "windows", Environment.MachineName, 720, 1280), (map["version"], map["platform"], map["id"], map["width"], map["height"]));
	}

	[Fact]
	public void Disconnect_ShowsDisconnectQuitsAndFallsBack() {
		using var server = new Harness();
		// Once the socket is closed, at 1/30 s a frame, 50 frames (about 1.7 s) show the 16x16
		// disconnect sheet but do not quit yet. 15 more (about 2.2 s in all) quit, and host and
		// port have fallen back to srv.example:20202.
		server.Close();
		Frames(50);
		Assert.Contains("image 16x16", Shown);
		Assert.False(Application.quitRequested);
		Frames(15);
		Assert.True(Application.quitRequested);
		Assert.Equal(("srv.example", 20202), (Props.Get("host"), Props.Get("port")));
	}

	[Fact]
	public void Replay_PlaysPacketsFolderWithoutPrefsAndQuits() {
		Directory.CreateDirectory("packets");
		try {
			// Two recorded packets: a GUI text at 0 ms and a pref at 1000 ms. The test expects the
			// text shown, the pref not stored during a replay, and a quit once the file has played
			// out.
			Record("packets/1", (0, Packet(PacketType.gui, "t", (short)-1, Map("type", "Text", "text", "one"))),
				(1000, Packet(PacketType.pref, "replayed", (byte)0, 1)));
			using var server = new Harness(accept: false);
			Frames(2);
			Assert.Contains("text \"one\"", Shown);
			Assert.Null(Props.Get("replayed"));
			Until(() => Application.quitRequested);
		} finally {
			Directory.Delete("packets", true);
		}
	}

	[Fact]
	public void InitFromServer_SetsScaleAndClearsCache() {
		using var assets = new Assets();
		using var server = new Harness();
		assets.files["a.png"] = Png("Loading");
		// The 8x8 Loading image is fetched once and shown at 4x4. The init packet then sets scale
		// 8 with antialiasing off. A second image with the same name fetches a.png again, which
		// shows that init emptied the cache.
		server.Send(PacketType.gui, "a", (short)-1, Map("type", "Image", "image", "a.png"));
		Until(() => Shown.Contains("a at (0, 0) size 4x4 image 8x8"));
		try {
			server.Send(PacketType.init, 8f, (byte)0);
			Assert.Equal((8f, false), (SpriteData.scale, SpriteData.antialiasing));
			server.Send(PacketType.gui, "b", (short)-1, Map("type", "Image", "image", "a.png"));
			Until(() => assets.Requests("a.png") == 2);
		} finally {
			(SpriteData.scale, SpriteData.antialiasing) = (100, true);
		}
	}

	[Fact]
	public void GUI_BuildsChangesReplacesAndDeletesNodes() {
		using var server = new Harness();
		// Builds panel p with a and b, then inserts c at index 0, so it prints before a. Then it
		// changes only p.a's text, deletes p.b with a packet that has no fields, and sets the
		// panel's spacing. Color #ff000080 has alpha 128/255 ≈ 0.502, printed as 0.5, and talign
		// "lt" becomes UpperLeft.
		server.Send(PacketType.gui, "p", (short)-1, Map("type", "Panel", "a", Map("type", "Text", "text", "A"), "b", Map("type", "Text", "text", "B")));
		server.Send(PacketType.gui, "p.c", (short)0, Map("type", "Text", "text", "C", "color", "#ff000080", "talign", "lt", "x", 5f, "y", 6f));
		server.Send(PacketType.gui, "p.a.text", (short)-1, (byte)2, "A2");
		server.Send(PacketType.gui, "p.b");
		server.Send(PacketType.gui, "p.spacing", (short)-1, (byte)1, 3f);
		Assert.Contains("  p at (0, 0) size 0x0\n    c at (5, 6) size 0x0 text \"C\" alpha 0.5\n    a at (0, 0) size 0x0 text \"A2\"\n  Loading", Shown);
		Assert.Equal(TextAnchor.UpperLeft, Get<Text>("p.c").alignment);
		Assert.Equal(3, Get<GridLayoutGroup>("p").spacing.y);
		// Sending a whole map to an existing id replaces the node: a becomes a Button, whose label
		// is a child Text.
		server.Send(PacketType.gui, "p.a", (short)-1, Map("type", "Button", "text", "OK"));
		Assert.Contains("    a at (0, 0) size 0x0\n      Text at (0, 0) size 0x0 text \"OK\"", Shown);
	}

	[Fact]
	public void Widgets_TakeTheirKeys() {
		using var assets = new Assets();
		using var server = new Harness();
		assets.files["i.png"] = Png("Disconnect");
		// One panel covers each widget kind. hide makes the input a password field and focus
		// selects it. sel "b" picks index 1 of the list. The number is bounded to 2..5, value 40
		// fills the bar to 0.4, the stack takes its child's width of 50, and the scroll's height
		// becomes its fitter's maxHeight.
		server.Send(PacketType.gui, "w", (short)-1, Map("type", "Panel",
			"in", Map("type", "Input", "placeholder", "Name", "hide", 1, "focus", 1),
			"dd", Map("type", "Dropdown", "list", Map("a", "Apple", "b", "Banana"), "sel", "b"),
			"n", Map("type", "Number", "min", 2, "max", 5),
			"pb", Map("type", "ProgressBar", "value", 40),
			"m", Map("type", "Menu", "back", 1),
			"img", Map("type", "Image", "image", "i.png"),
			"st", Map("type", "Stack", "t", Map("type", "Text", "width", 50f)),
			"sc", Map("type", "Scroll", "height", 300f)));
		Assert.Equal(("Name", InputField.ContentType.Password, true), (Get<InputField>("w.in").placeholder.GetComponent<Text>().text, Get<InputField>("w.in").contentType, Get<InputField>("w.in").isFocused));
		Assert.Contains("dd at (0, 0) size 0x0 options [Apple, Banana] value 1", Shown);
		// Holding + for 31 frames (just over a second) steps the value until it rests at the
		// maximum of 5. A single click on - then takes it to 4.
		Game.Apply("press w.n.+");
		Frames(31);
		Assert.Equal("5", Get<InputField>("w.n").text);
		Game.Apply("click w.n.-");
		Assert.Equal("4", Get<InputField>("w.n").text);
		Assert.Contains("Bar at (0, 0) size 0x0 image none fill 0.4", Shown);
		Assert.True(Game.Find("w.m.back").activeSelf);
		Until(() => Shown.Contains("img at (0, 0) size 8x8 image 16x16"));
		Assert.Contains("st at (0, 0) size 50x0", Shown);
		Assert.Equal(300, Get<GUIFitter>("w.sc").maxHeight);
		// Adding a child to the scroll moves it to the bottom, normalized y 0.
		server.Send(PacketType.gui, "w.sc.t", (short)-1, Map("type", "Text"));
		Assert.Equal(0, Get<ScrollRect>("w.sc").normalizedPosition.y);
	}

	[Fact]
	public void UserActions_GoBackBatched() {
		using var server = new Harness();
		server.Send(PacketType.gui, "w", (short)-1, Map("type", "Panel", "ok", Map("type", "Button"), "in", Map("type", "Input"),
			"dd", Map("type", "Dropdown", "list", Map("a", "Apple", "b", "Banana")), "m", Map("type", "Menu", "back", 1)));
		// Five actions in one go come back as separate GUI packets in the same order. The dropdown
		// reports the key "b" of the chosen option rather than its index, and the menu reports its
		// close item as well as back.
		Game.Apply("click w.ok");
		Game.Apply("type w.in hi");
		Game.Apply("choose w.dd 1");
		Game.Apply("click w.m.back");
		Game.Apply("click w.m.close");
		Assert.Equal(new[] { "w.ok.ok=", "w.in.text=hi", "w.dd.sel=b", "w.m.back=", "w.m.close=" }, server.ReceiveGUI());
		// A press held for 31 frames and then released reports only "long", with no plain click.
		Game.Apply("press w.ok");
		Frames(31);
		Game.Apply("release w.ok");
		Assert.Equal(new[] { "w.ok.long=" }, server.ReceiveGUI());
	}

	[Fact]
	public void Keys_WatchedKeysGoBack() {
		using var server = new Harness();
		// Once the server watches Space, one key action sends a down (1) and then an up (0)
		// packet. After the watch is removed, no packet comes within 10 frames.
		server.Send(PacketType.key, "Space", (byte)1);
		Game.Apply("key space");
		foreach (var down in new byte[] { 1, 0 }) {
			var packet = server.Receive();
			Assert.Equal((PacketType.key, "Space", down), (packet.GetType(), packet.readString(), packet.GetReader().ReadByte()));
		}
		server.Send(PacketType.key, "Space", (byte)0);
		Game.Apply("key space");
		Assert.Null(server.Receive(10));
	}

	[Fact]
	public void Voice_RecordsMicAndPlaysServerMic() {
		// A minimal WAV whose data chunk starts right at offset 12, which is where the Microphone
		// stub begins looking for it. It holds 80000 bytes, that is 40000 samples of 16384, or 0.5
		// once scaled to floats.
		var wav = new MemoryStream();
		var writer = new BinaryWriter(wav);
		writer.Write("RIFF\0\0\0\0WAVEdata".ToCharArray());
		writer.Write(80000);
		for (int i = 0; i < 40000; i++) writer.Write((short)16384);
		File.WriteAllBytes("mic.wav", wav.ToArray());
		Environment.SetEnvironmentVariable("MICROPHONE", "mic.wav");
		using var server = new Harness();
		server.Send(PacketType.gui, "Mic", (short)-1, Map("type", "Button"));
		Game.Apply("press Mic");
		// Fifteen frames of 0.1 s record 1.5 s. The mic packet that follows must hold between
		// 11000 and 13000 bytes and start with 63.
		Frames(15, 0.1f);
		Game.Apply("release Mic");
		var packet = server.Receive();
		Assert.Equal(PacketType.mic, packet.GetType());
		Assert.InRange(packet.Available(), 11000, 13000);
		Assert.Equal(63, packet.GetReader().ReadByte());
		// 8000 bytes of server audio become a clip of 8000 samples at 8000 Hz, one second long,
		// and it is playing right after it is read.
		server.Send(PacketType.mic, new byte[8000]);
		Assert.Equal((8000, 8000, true), (Main.instance.audioSource.clip.frequency, Main.instance.audioSource.clip.samples, Main.instance.audioSource.isPlaying));
	}

	[Fact]
	public void Pref_StoresAppliesAndDeletes() {
		using (var server = new Harness()) {
			// A pref applies at once and is written to prefs.txt as "canvas=i2". A pref sent with
			// no value deletes it and brings the scale back to 1.
			server.Send(PacketType.pref, "canvas", (byte)0, 2);
			server.Send(PacketType.pref, "camera", (byte)0, 2);
			Assert.Equal(2, Main.instance.canvas.GetComponent<CanvasScaler>().scaleFactor);
			Assert.Equal(126.87f, Camera.main.fieldOfView, 0.01f);
			Assert.Contains("canvas=i2", File.ReadAllLines("prefs.txt"));
			server.Send(PacketType.pref, "canvas");
			Assert.Equal(1, Main.instance.canvas.GetComponent<CanvasScaler>().scaleFactor);
		}
		// The next connection's init carries the stored prefs: camera is still there and the
		// deleted canvas is not. Camera is then cleared so later tests start without it.
		using (var server = new Harness(accept: false)) {
			var map = new ValueMap();
			map.Read(server.Accept());
			Assert.Equal(2, map["camera"]);
			Assert.False(map.ContainsKey("canvas"));
			Props.Set("camera", null);
		}
	}

	[Fact]
	public void Msg_ShowsNotification() {
		using var server = new Harness();
		// The notification is printed to the console, title, text and number together.
		Assert.Equal("Notification: Hi: There (5)\n", Capture(() => server.Send(PacketType.notification, "Hi", "There", 5)));
	}

	[Fact]
	public void Object_AppearsChangesAndGoesAndVolumeTurnsIt() {
		using var assets = new Assets();
		using var server = new Harness();
		// The sheet has two 1x1 sprites and a walk of frames 0 and 1. Volume 50 gives the object's
		// sound 0.5, and life adds a LifeBar child.
		assets.files["hero.spr"] = Sheet(2, 0, 1);
		assets.files["step.ogg"] = new byte[] { 1, 2 };
		server.Send(PacketType.objectVolume, (byte)50);
		server.Send(PacketType.setObject, 1, Map("x", 1.5f, "y", 2f, "sprite", "hero.spr", "anim", "walk", "order", 3, "alpha", 0.5f, "sound", "step.ogg", "life", 50));
		Until(() => Shown.Contains("Object 1 at (1.5, 2, 0) sprite 1x1 order 3 alpha 0.5 clip step.ogg volume 0.5\n  LifeBar at (0, 0) size 0x0\n    bar at (0, 0) size 32x6"));
		// A volume change also reaches an object that already exists. A setObject with only the id
		// then removes the object from the scene and from WorldObject.objects.
		server.Send(PacketType.objectVolume, (byte)100);
		Assert.Contains("clip step.ogg volume 1", Shown);
		server.Send(PacketType.setObject, 1);
		Assert.DoesNotContain("Object 1", Shown);
		Assert.Empty(WorldObject.objects);
	}

	[Fact]
	public void Camera_Moves() {
		using var server = new Harness();
		server.Send(PacketType.setCamera, 1.5f, 2f);
		// Only x and y move; the camera keeps its z of -10.
		Assert.Contains("Camera at (1.5, 2, -10)", Shown);
	}

	[Fact]
	public void Url_OpensHttpOnly() {
		using var server = new Harness();
		Assert.Equal("Open URL https://example.org/a\n", Capture(() => server.Send(PacketType.url, "https://example.org/a")));
		// A file: URL prints nothing, so only the https address is opened.
		Assert.Equal("", Capture(() => server.Send(PacketType.url, "file:///etc/passwd")));
	}

	[Fact]
	public void Reset_DropsCachedAssetsByPrefix() {
		using var assets = new Assets();
		using var server = new Harness();
		assets.files["a.png"] = assets.files["b.png"] = Png("Loading");
		// Each round shows a.png and b.png and then clears the prefix "a". So a.png is fetched
		// again in round two (2 requests), while b.png stays cached (1 request).
		foreach (var round in new[] { "1", "2" }) {
			server.Send(PacketType.gui, "a" + round, (short)-1, Map("type", "Image", "image", "a.png"));
			server.Send(PacketType.gui, "b" + round, (short)-1, Map("type", "Image", "image", "b.png"));
			Until(() => Shown.Contains("a" + round + " at (0, 0) size 4x4") && Shown.Contains("b" + round + " at (0, 0) size 4x4"));
			server.Send(PacketType.clearCache, "a");
		}
		Assert.Equal((2, 1), (assets.Requests("a.png"), assets.Requests("b.png")));
	}

	[Fact]
	public void Reconnect_ClearsWorldAndConnectsToNewAddress() {
		using var server = new Harness();
		// A second listener at port + 1000 stands in for the new address. The world must be empty
		// as soon as the reconnect packet is read, and the new connection's first packet starts
		// with bytes 42 and init.
		var second = new TcpListener(IPAddress.Loopback, server.port + 1000);
		second.Start();
		server.Send(PacketType.setObject, 1, Map("x", 1f));
		server.Send(PacketType.reconnect, "127.0.0.1", (short)(server.port + 1000));
		Assert.Empty(WorldObject.objects);
		Assert.True(second.Server.Poll(5000000, SelectMode.SelectRead));
		using var socket = second.AcceptSocket();
		Frames(3);
		var header = new byte[2];
		socket.Receive(header);
		Assert.Equal(new byte[] { 42, PacketType.init }, header);
		Assert.DoesNotContain("Object 1", Shown);
		second.Stop();
	}

	[Fact]
	public void Assets_LoadOnceAndShowUnknownForMissing() {
		using var assets = new Assets();
		using var server = new Harness();
		assets.files["a.png"] = Png("Disconnect");
		// Two images naming a.png cause one request. The missing none.png answers 404 and shows
		// the 4x4 placeholder at size 2x2.
		server.Send(PacketType.gui, "a", (short)-1, Map("type", "Image", "image", "a.png"));
		server.Send(PacketType.gui, "b", (short)-1, Map("type", "Image", "image", "a.png"));
		server.Send(PacketType.gui, "c", (short)-1, Map("type", "Image", "image", "none.png"));
		Until(() => Shown.Contains("b at (0, 0) size 8x8 image 16x16") && Shown.Contains("c at (0, 0) size 2x2 image 4x4"));
		Assert.Equal(1, assets.Requests("a.png"));
	}

	[Fact]
	public void Sprites_PlayTheirAnimations() {
		using var assets = new Assets();
		using var server = new Harness();
		Assert.NotNull(Main.instance.loadingScreen.fg.GetComponent<Image>().sprite);
		// Sheet sprite i has x = i. Frame 129 shows as sprite 1 flipped and frame 0 as sprite 0
		// unflipped, so waiting for both proves that the animation steps and flips.
		assets.files["hero.spr"] = Sheet(2, 0, 129);
		server.Send(PacketType.setObject, 1, Map("sprite", "hero.spr", "anim", "walk"));
		var renderer = WorldObject.objects[1].GetComponent<SpriteRenderer>();
		Until(() => renderer.sprite != null);
		Until(() => renderer.sprite.rect.x == 1 && renderer.flipX);
		Until(() => renderer.sprite.rect.x == 0 && !renderer.flipX);
	}
}
