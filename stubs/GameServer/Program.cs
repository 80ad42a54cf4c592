// A stand-in for the game's server, not the server itself: it serves one client at a time on
// 127.0.0.1, prints what the client sends, a line a packet, and sends what it reads on standard input,
// a line a packet: a type (a PacketType name or a number), then fields s:TEXT, b:N, h:N, i:N, f:N or
// v:JSON, where TEXT may be a JSON string in quotes. "close" drops the client.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;

static class GameServer {

	static TcpClient client;

	static void Main(string[] args) {
		var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
		listener.Start();
		Console.WriteLine("Listening on 127.0.0.1:" + args[0]);
		new Thread(() => {
			string line;
			while ((line = Console.ReadLine()) != null) {
				try {
					Command(line);
				} catch (Exception e) {
					Console.WriteLine("Can't send " + line + ": " + e.Message);
				}
			}
		}) { IsBackground = true }.Start();
		while (true) {
			client = listener.AcceptTcpClient();
			Console.WriteLine("Client connected");
			try {
				var stream = client.GetStream();
				var header = new byte[4];
				while (Fill(stream, header, 0, 4)) {
					var data = new byte[4 + (header[2] | header[3] << 8)];
					header.CopyTo(data, 0);
					if (!Fill(stream, data, 4, data.Length - 4)) break;
					Console.WriteLine(Describe(new InPacket(data)));
				}
			} catch (IOException) {
			} catch (ObjectDisposedException) {
			}
			client.Close();
			Console.WriteLine("Client left");
		}
	}

	static bool Fill(Stream stream, byte[] data, int offset, int count) {
		while (count > 0) {
			int n = stream.Read(data, offset, count);
			if (n == 0) return false;
			offset += n;
			count -= n;
		}
		return true;
	}

	static string Describe(InPacket packet) {
		var type = packet.GetType();
		var name = typeof(PacketType).GetFields().FirstOrDefault(f => (byte)f.GetValue(null) == type)?.Name ?? type.ToString();
		switch (type) {
			case PacketType.init:
				var map = new ValueMap();
				map.Read(packet);
				return name + " " + Format(map);
			case PacketType.gui:
				var id = packet.readString();
				return name + " " + id + (packet.Available() > 0 ? " " + Format(packet.readValue()) : "");
			case PacketType.key:
				return name + " " + packet.readString() + " " + packet.GetReader().ReadByte();
			case PacketType.mic:
				return name + " " + packet.Available() + " samples";
			default:
				return name + " " + packet.Available() + " bytes";
		}
	}

	static string Format(object value) => value is ValueMap map ? "{" + string.Join(", ", map.Select(p => p.Key + "=" + Format(p.Value))) + "}" : value?.ToString();

	static void Command(string line) {
		if (line.Trim() == "close") {
			client?.Close();
			return;
		}
		var fields = Fields(line.Trim());
		var field = typeof(PacketType).GetField(fields[0]);
		var packet = new OutPacket(field != null ? (byte)field.GetValue(null) : byte.Parse(fields[0]));
		var writer = packet.GetWriter();
		foreach (var f in fields.Skip(1)) {
			var text = f.Substring(2);
			if (f.StartsWith("v:")) {
				packet.writeValue(Value(JsonDocument.Parse(text).RootElement));
				continue;
			}
			if (text.StartsWith("\"")) text = JsonSerializer.Deserialize<string>(text);
			switch (f[0]) {
				case 's': packet.writeString(text); break;
				case 'b': writer.Write(unchecked((byte)int.Parse(text))); break;
				case 'h': writer.Write(unchecked((short)int.Parse(text))); break;
				case 'i': writer.Write(int.Parse(text)); break;
				case 'f': writer.Write(float.Parse(text, System.Globalization.CultureInfo.InvariantCulture)); break;
				default: throw new FormatException("unknown field " + f);
			}
		}
		int length = packet.GetLength() - 4;
		packet.GetBuffer()[2] = (byte)length;
		packet.GetBuffer()[3] = (byte)(length >> 8);
		client.GetStream().Write(packet.GetBuffer(), 0, packet.GetLength());
	}

	// Splits at spaces outside JSON strings, objects and arrays.
	static List<string> Fields(string line) {
		var fields = new List<string>();
		int depth = 0, start = 0;
		bool quoted = false;
		for (int i = 0; i <= line.Length; i++) {
			char c = i < line.Length ? line[i] : ' ';
			if (quoted) {
				if (c == '\\') i++;
				else if (c == '"') quoted = false;
			} else if (c == '"') quoted = true;
			else if (c == '{' || c == '[') depth++;
			else if (c == '}' || c == ']') depth--;
			else if (c == ' ' && depth == 0) {
				if (i > start) fields.Add(line.Substring(start, i - start));
				start = i + 1;
			}
		}
		return fields;
	}

	// An object becomes a ValueMap, an integer an int, another number a float, a string a string.
	static object Value(JsonElement e) {
		if (e.ValueKind == JsonValueKind.Object) {
			var map = new ValueMap();
			foreach (var p in e.EnumerateObject()) map.Set(p.Name, Value(p.Value));
			return map;
		}
		if (e.ValueKind == JsonValueKind.Number) return e.TryGetInt32(out var i) ? (object)i : e.GetSingle();
		return e.GetString();
	}
}
