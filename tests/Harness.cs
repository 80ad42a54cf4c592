using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using UnityEngine;
using Xunit;

// The scripts keep static state: the tests run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Starts the scene as the start program does, runs its frames, and plays the server's part through
/// a listener on 127.0.0.1.
/// </summary>
public sealed class Harness : IDisposable {

	public readonly TcpListener listener;
	public readonly int port;
	Socket client;
	readonly List<byte> received = new List<byte>();

	public Harness(bool accept = true, bool listen = true) {
		// Main keeps the port in 16 bits.
		for (port = 20000; ; port++) {
			try {
				listener = new TcpListener(IPAddress.Loopback, port);
				listener.Start();
				break;
			} catch (SocketException) {
			}
		}
		// The scene is built again at the end of the first frame, after the last test's client has gone.
		Game.Setup();
		Frames(1);
		Application.quitRequested = false;
		Time.timeScale = 1;
		WorldObject.objects.Clear();
		typeof(Main).GetField("port", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, (short)0);
		typeof(FileConnection).GetField("index", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, 0);
		Loader.Clear();
		Props.Set("host", "127.0.0.1");
		Props.Set("port", port);
		if (!listen) listener.Stop();
		Frames(1);
		if (accept) Accept();
	}

	public InPacket Accept() {
		Assert.True(listener.Server.Poll(5000000, SelectMode.SelectRead));
		client = listener.AcceptSocket();
		var init = Receive();
		Assert.Equal(PacketType.init, init.GetType());
		return init;
	}

	public static void Frames(int count, float seconds = 1 / 30f) {
		for (int i = 0; i < count; i++) {
			Engine.Frame(seconds);
			Thread.Sleep(2);
		}
	}

	public static void Until(Func<bool> done) {
		for (int i = 0; i < 1000 && !done(); i++) Frames(1);
		Assert.True(done());
	}

	/// <summary>
	/// The screen, as the start's show command prints it.
	/// </summary>
	public static string Shown {
		get {
			var writer = new StringWriter();
			Engine.Print(writer);
			return writer.ToString();
		}
	}

	public static T Get<T>(string id) => Game.Find(id).GetComponent<T>();

	public static OutPacket Packet(byte type, params object[] fields) {
		var packet = new OutPacket(type);
		foreach (var field in fields) {
			if (field is string s) packet.writeString(s);
			else if (field is byte b) packet.GetWriter().Write(b);
			else if (field is short h) packet.GetWriter().Write(h);
			else if (field is int i) packet.GetWriter().Write(i);
			else if (field is float f) packet.GetWriter().Write(f);
			else if (field is byte[] bytes) packet.GetWriter().Write(bytes);
			else packet.writeValue(field);
		}
		int length = packet.GetLength() - 4;
		packet.GetBuffer()[2] = (byte)length;
		packet.GetBuffer()[3] = (byte)(length >> 8);
		return packet;
	}

	public static ValueMap Map(params object[] pairs) {
		var map = new ValueMap();
		for (int i = 0; i < pairs.Length; i += 2) map.Set((string)pairs[i], pairs[i + 1]);
		return map;
	}

	/// <summary>
	/// Sends a packet and runs the frames in which the client reads it.
	/// </summary>
	public void Send(byte type, params object[] fields) {
		var packet = Packet(type, fields);
		client.Send(packet.GetBuffer(), 0, packet.GetLength(), SocketFlags.None);
		Thread.Sleep(10);
		Frames(2);
	}

	/// <summary>
	/// The next packet the client sends, running frames while it comes; null if none comes.
	/// </summary>
	public InPacket Receive(int frames = 100) {
		for (int i = 0; i < frames; i++) {
			while (client.Available > 0) {
				var bytes = new byte[client.Available];
				received.AddRange(bytes.Take(client.Receive(bytes)));
			}
			if (received.Count >= 4 && received.Count >= 4 + (received[2] | received[3] << 8)) {
				var data = received.Take(4 + (received[2] | received[3] << 8)).ToArray();
				received.RemoveRange(0, data.Length);
				return new InPacket(data);
			}
			Frames(1);
		}
		return null;
	}

	public void Close() => client.Close();

	public void SendRaw(byte[] bytes) {
		client.Send(bytes);
		Thread.Sleep(10);
		Frames(2);
	}

	/// <summary>
	/// The GUI packets the client sends within the given frames, as "id=value".
	/// </summary>
	public List<string> ReceiveGUI(int frames = 20) {
		var list = new List<string>();
		for (InPacket packet; (packet = Receive(frames)) != null; ) {
			Assert.Equal(PacketType.gui, packet.GetType());
			list.Add(packet.readString() + "=" + (packet.Available() > 0 ? packet.readValue() : null));
		}
		return list;
	}

	/// <summary>
	/// A packets folder file: each packet after its time in milliseconds.
	/// </summary>
	public static void Record(string path, params (int time, OutPacket packet)[] packets) {
		using var writer = new BinaryWriter(File.Create(path));
		foreach (var (time, packet) in packets) {
			writer.Write(time);
			writer.Write(packet.GetBuffer(), 0, packet.GetLength());
		}
	}

	/// <summary>
	/// The image of one of the start's placeholder sheets: Loading is 8x8, Disconnect 16x16.
	/// </summary>
	public static byte[] Png(string sheet) {
		var bytes = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Resources", sheet + ".bytes"));
		return bytes.Skip(3).Take(bytes[0] | bytes[1] << 8).ToArray();
	}

	public void Dispose() {
		client?.Close();
		listener.Stop();
	}

	public static string Capture(Action action) {
		var writer = new StringWriter();
		var console = Console.Out;
		Console.SetOut(writer);
		try {
			action();
		} finally {
			Console.SetOut(console);
		}
		return writer.ToString();
	}

	/// <summary>
	/// A sheet as SpriteData reads it: the placeholder image, 1x1 sprites, one animation "walk".
	/// </summary>
	public static byte[] Sheet(int sprites, params byte[] frames) {
		var png = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Resources", "Unknown.png"));
		var data = new MemoryStream();
		var writer = new BinaryWriter(data);
		writer.Write((ushort)png.Length);
		writer.Write((byte)0);
		writer.Write(png);
		writer.Write((byte)sprites);
		for (int i = 0; i < (sprites & 0x3f); i++) foreach (short v in new short[] { (short)i, 0, 1, 1, 0, 0 }) writer.Write(v);
		writer.Write((byte)1);
		writer.Write((byte)4);
		writer.Write("walk".ToCharArray());
		writer.Write((byte)10);
		writer.Write((byte)frames.Length);
		writer.Write(frames);
		return data.ToArray();
	}
}

/// <summary>
/// A static file server on 127.0.0.1 for the client's assets, which HOSTS points srv.example at; it
/// counts requests by file name and answers status for a file it doesn't have.
/// </summary>
public sealed class Assets : IDisposable {

	readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
	public readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
	readonly Dictionary<string, int> requests = new Dictionary<string, int>();
	public int status = 404;

	public Assets() {
		listener.Start();
		Environment.SetEnvironmentVariable("HOSTS", "srv.example=" + listener.LocalEndpoint);
		new Thread(() => {
			try {
				while (true) {
					using var socket = listener.AcceptSocket();
					using var stream = new NetworkStream(socket);
					var name = new StreamReader(stream).ReadLine().Split(' ')[1].Split('/').Last();
					lock (requests) requests[name] = requests.GetValueOrDefault(name) + 1;
					var found = files.TryGetValue(name, out var body);
					body ??= new byte[0];
					stream.Write(System.Text.Encoding.ASCII.GetBytes($"HTTP/1.1 {(found ? 200 : status)} X\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"));
					stream.Write(body);
				}
			} catch (Exception) {
			}
		}) { IsBackground = true }.Start();
	}

	public int Requests(string name) {
		lock (requests) return requests.GetValueOrDefault(name);
	}

	public void Dispose() => listener.Stop();
}
