/*
 * Tests drive the client through the shared Harness and check what it shows, sends back and
 * stores: packet encoding, TCP framing, replay of recorded packet files, Props, GUI layout,
 * widgets, sprite sheets with asset retries, and the main loop's batching and fallback. A Harness
 * instance plays the server, and the statically imported helpers (Shown, Get, Frames, Until, Game)
 * observe and steer the client. Several tests write global state, such as Props or the working
 * directory, and restore it in finally blocks.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Harness;

/// <summary>
/// The rules, branches and error paths that the jobs rest on.
/// </summary>
public class RuleTests {

	[Fact]
	public void Packets_LongStringsAndEachValueType() {
		// One packet holds a 200-character string, one value of each writable kind, and raw bytes
		// appended through the writer, and all of it is read back in order.
		var packet = new OutPacket(PacketType.gui);
		packet.writeString(new string('x', 200));
		foreach (var value in new object[] { 5, 1.5f, "s", Map("k", 1) }) packet.writeValue(value);
		var writer = packet.GetWriter();
		// These bytes, the float and the trailing 99 are read back below as an int array, a float
		// array and null, so a type byte 99 yields null.
		writer.Write(new byte[] { 20, 2, 1, 0, 0, 0, 2, 0, 0, 0, 21, 1 });
		writer.Write(0.5f);
		writer.Write((byte)99);
		// The buffer can be longer than the data written, so only GetLength bytes are kept.
		var bytes = packet.GetBuffer().Take(packet.GetLength()).ToArray();
		// Length 200 takes two bytes: 0x80 | (200 & 127) = 200 with the continuation bit set, then
		// 200 >> 7 = 1.
		Assert.Equal(new byte[] { 0x80 | 200 & 127, 200 >> 7 }, bytes[4..6]);
		var read = new InPacket(bytes);
		Assert.Equal(200, read.readString().Length);
		Assert.Equal(new object[] { 5, 1.5f, "s" }, new[] { read.readValue(), read.readValue(), read.readValue() });
		Assert.Equal(1, ((ValueMap)read.readValue())["k"]);
		Assert.Equal(new[] { 1, 2 }, read.readValue());
		Assert.Equal(new[] { 0.5f }, read.readValue());
		Assert.Null(read.readValue());
	}

	[Fact]
	public void TCP_JoinsSplitsAndDropsOnWrongMarker() {
		using var server = new Harness();
		// Builds the exact bytes of one Text gui packet, whose id is also its text, so raw sends
		// can be joined or cut.
		byte[] Text(string id) {
			var packet = Packet(PacketType.gui, id, (short)-1, Map("type", "Text", "text", id));
			return packet.GetBuffer().Take(packet.GetLength()).ToArray();
		}
		// Two packets in one send must both be handled.
		server.SendRaw(Text("a").Concat(Text("b")).ToArray());
		Assert.Contains("text \"a\"", Shown);
		Assert.Contains("text \"b\"", Shown);
		// Only the first 5 bytes arrive, so nothing may show until the rest completes the packet.
		server.SendRaw(Text("c")[..5]);
		Assert.DoesNotContain("text \"c\"", Shown);
		server.SendRaw(Text("c")[5..]);
		Assert.Contains("text \"c\"", Shown);
		// After bytes that do not begin like the packets above, the test expects a 16x16 image to
		// be shown.
		server.SendRaw(new byte[] { 41, 1, 0, 0 });
		Assert.Contains("image 16x16", Shown);
	}

	[Fact]
	public void FileConnection_WaitsForTimesSpeedsUpSkipsType14AndGoesOn() {
		Directory.CreateDirectory("packets");
		try {
			// Each file holds a label text at time 0 and a reconnect packet at time 1000.
			foreach (var file in new[] { "1", "2" })
				Record("packets/" + file, (0, Packet(PacketType.gui, "label", (short)-1, Map("type", "Text", "text", file + "a"))),
					(1000, Packet(PacketType.reconnect, "127.0.0.1", (short)1)));
			using var server = new Harness(accept: false);
			Frames(2);
			// Which file plays first is not fixed, so the first character the label shows tells
			// them apart.
			var first = Get<Text>("label").text[0];
			Frames(15);
			Assert.Equal(first + "a", Get<Text>("label").text);
			// Key t must set the time scale to 10 and speed up replay.
			Game.Apply("key t");
			Frames(1);
			Assert.Equal(10, Time.timeScale);
			// The other file then plays, and once both are done the client asks to quit.
			Until(() => Shown.Contains($"text \"{(first == '1' ? '2' : '1')}a\""));
			Until(() => Application.quitRequested);
		} finally {
			Directory.Delete("packets", true);
		}
	}

	[Fact]
	public void Props_KeepTypesAndDeleteOnNull() {
		Props.Set("ri", 5);
		Props.Set("rf", 1.5f);
		Props.Set("rs", "x");
		// A double does not replace the stored string, since "rs" still reads "x" below.
		Props.Set("rs", 1.0);
		Assert.Equal(new object[] { 5, 1.5f, "x" }, new[] { Props.Get("ri"), Props.Get("rf"), Props.Get("rs") });
		Assert.Equal(1.5f, Props.Get()["rf"]);
		// Setting null removes the key from the map Get() returns.
		foreach (var key in new[] { "ri", "rf", "rs" }) Props.Set(key, null);
		Assert.Null(Props.Get("ri"));
		Assert.False(Props.Get().ContainsKey("ri"));
	}

	[Fact]
	public void GUINode_SizesAlignmentsAndPrefix() {
		using var server = new Harness();
		// Width -20 inside a 300x200 panel gives 280, and height 0 takes the full 200; "rt" puts
		// pivot and anchors at 1.
		server.Send(PacketType.gui, "p", (short)-1, Map("type", "Panel", "width", 300f, "height", 200f, "c", Map("type", "Text", "width", -20f, "height", 0f, "align", "rt")));
		Assert.Contains("c at (0, 0) size 280x200", Shown);
		Assert.Equal((1, 1, 1, 1), (Get<RectTransform>("p.c").pivot.x, Get<RectTransform>("p.c").pivot.y, Get<RectTransform>("p.c").anchorMin.x, Get<RectTransform>("p.c").anchorMax.y));
		// A value sent to "p.c.align" updates the node in place, and "l" gives pivot (0, 0.5).
		server.Send(PacketType.gui, "p.c.align", (short)-1, (byte)2, "l");
		Assert.Equal((0, 0.5f), (Get<RectTransform>("p.c").pivot.x, Get<RectTransform>("p.c").pivot.y));
		// Codes are read without regard to case, and an unknown code gives MiddleCenter.
		foreach (var (code, anchor) in new[] { ("lt", TextAnchor.UpperLeft), ("t", TextAnchor.UpperCenter), ("rb", TextAnchor.LowerRight), ("LT", TextAnchor.UpperLeft), ("x", TextAnchor.MiddleCenter) }) {
			server.Send(PacketType.gui, "p.calign", (short)-1, (byte)2, code);
			Assert.Equal(anchor, Get<GridLayoutGroup>("p").childAlignment);
		}
		// With the "Test/" prefix, a Text node is built from this registered prefab. The prefix is
		// set back to "Flat/" in finally.
		Resources.Register("Test/Text", () => Object.Instantiate(Resources.Load<GameObject>("Button")));
		Props.Set("gui", "Test/");
		try {
			server.Send(PacketType.gui, "q", (short)-1, Map("type", "Text", "text", "T"));
			server.Send(PacketType.gui, "r", (short)-1, Map("type", "Image"));
		} finally {
			Props.Set("gui", "Flat/");
		}
		// q holds the prefab's child Text with the text, and r is still built though no Test/Image
		// is registered.
		Assert.Contains("  q at (0, 0) size 0x0\n    Text at (0, 0) size 0x0 text \"T\"\n  r at", Shown);
	}

	[Fact]
	public void NumberAndDropdown_ClampAndSelectByKey() {
		using var server = new Harness();
		server.Send(PacketType.gui, "w", (short)-1, Map("type", "Panel", "n", Map("type", "Number", "min", 2, "max", 5),
			"dd", Map("type", "Dropdown", "list", Map("a", "Apple", "b", "Banana"))));
		// Selection by the key "b" gives index 1, and an unknown byte below gives index 0. Neither
		// sends a gui packet back.
		server.Send(PacketType.gui, "w.dd.sel", (short)-1, (byte)2, "b");
		Assert.Equal(1, Get<Dropdown>("w.dd").value);
		server.Send(PacketType.gui, "w.dd.sel", (short)-1, (byte)99);
		Assert.Equal(0, Get<Dropdown>("w.dd").value);
		Assert.Empty(server.ReceiveGUI());
		// "abc" plus gives 2, the minimum; "9" plus clamps to the maximum 5; "2" minus stays at 2.
		foreach (var (text, button, result) in new[] { ("abc", "+", "2"), ("9", "+", "5"), ("2", "-", "2") }) {
			Game.Apply("type w.n " + text);
			Game.Apply("click w.n." + button);
			Assert.Equal(result, Get<InputField>("w.n").text);
		}
	}

	[Fact]
	public void SpriteDataAndLoader_ReadSheetsRetryAndFallBack() {
		// Sheets with 2, 66 and 194 entries give 100, 16 and 128 pixels per unit.
		foreach (var (count, unit) in new[] { (2, 100f), (66, 16f), (194, 128f) })
			Assert.Equal(unit, new SpriteData(Sheet(count, 0)).GetSprite(0).pixelsPerUnit);
		var data = new SpriteData(Sheet(2, 1, 128));
		Assert.Equal((1f, 3f, false), (data.GetSprite(data.GetAnimation("walk"), 0, out var flip).rect.x, data.GetSprite(1).rect.y, flip));
		// At time 0.1 the walk animation moves to a frame at x 0 and flips it.
		Assert.Equal(0, data.GetSprite(data.GetAnimation("walk"), 0.1f, out flip).rect.x);
		Assert.True(flip);
		using var assets = new Assets();
		using var server = new Harness();
		// A sprite that cannot be found still shows as a 4x4 sprite.
		server.Send(PacketType.setObject, 1, Map("sprite", "none.spr"));
		Until(() => Shown.Contains("sprite 4x4"));
		// With status 500 an image is asked for exactly three times, and 30 more frames bring no
		// fourth try.
		assets.status = 500;
		server.Send(PacketType.gui, "e", (short)-1, Map("type", "Image", "image", "e.png"));
		Until(() => assets.Requests("e.png") == 3);
		Frames(30);
		Assert.Equal(3, assets.Requests("e.png"));
		// Once the file exists, a new node asking for the same name gets the image.
		assets.files["e.png"] = Png("Disconnect");
		server.Send(PacketType.gui, "f", (short)-1, Map("type", "Image", "image", "e.png"));
		Until(() => Shown.Contains("f at (0, 0) size 8x8 image 16x16"));
	}

	[Fact]
	public void Main_BatchesEveryQuarterSecondHoldsLettersWhileTypingAndFallsBackOnlyWithoutObjects() {
		using (var server = new Harness()) {
			server.Send(PacketType.gui, "w", (short)-1, Map("type", "Panel", "ok", Map("type", "Button"), "in", Map("type", "Input")));
			server.Send(PacketType.key, "A", (byte)1);
			Game.Apply("key a");
			Assert.Equal(PacketType.key, server.Receive().GetType());
			var sent = Time.realtimeSinceStartup;
			// Two edits within a quarter second go out as one gui packet holding the latest text
			// "xy", 0.25 to 0.4 s after the key.
			Game.Apply("type w.in x");
			Game.Apply("type w.in xy");
			Assert.Equal(PacketType.key, server.Receive().GetType());
			var packet = server.Receive();
			Assert.InRange(Time.realtimeSinceStartup - sent, 0.25f, 0.4f);
			Assert.Equal(("w.in.text", "xy"), (packet.readString(), packet.readValue()));
			// While the input has focus, key a sends nothing; after the button click it sends "A"
			// again.
			Game.Apply("key a");
			Assert.Null(server.Receive(10));
			Game.Apply("click w.ok");
			Assert.Equal(new[] { "w.ok.ok=" }, server.ReceiveGUI());
			Game.Apply("key a");
			Assert.Equal("A", server.Receive().readString());
			server.Send(PacketType.setObject, 1, Map("x", 1f));
			server.Close();
			Frames(3);
			Assert.Equal("127.0.0.1", Props.Get("host"));
		}
		// Without a listener or objects, the client shows the image and switches to the other
		// host.
		using (var server = new Harness(accept: false, listen: false)) {
			Assert.Contains("image 16x16", Shown);
			Assert.Equal("srv.example", Props.Get("host"));
		}
	}
}
