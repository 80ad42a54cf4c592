/*
 * Replays recorded packets from files in the "packets" folder in place of a network connection.
 * Start opens the file at the static index and reads its first timestamp. Update hands each packet
 * to the callback once the real time since Start reaches its timestamp's distance from the first.
 * At the end of a file the index advances and the scene reloads; when no file is left, the game
 * quits.
 */
using System;
using System.IO;
using System.Net;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using Time = UnityEngine.Time;

public class FileConnection : UnityEngine.MonoBehaviour, BaseConnection {

	// Holds the largest packet that the 16-bit body length allows.
	private byte[] packetData = new byte[65535 + 4];

	private Action<IPEndPoint, InPacket> action;
	private BinaryReader reader = null;
	private float startFTime;
	private int startTime;
	private int nextTime;
	/// <summary>
	/// Static, so it keeps its value across the scene reload and the next file is picked.
	/// </summary>
	private static int index = 0;

	public static BaseConnection CreateConnection(Action<IPEndPoint, InPacket> action) {
		FileConnection connection = Main.instance.gameObject.AddComponent<FileConnection>();
		connection.action = action;		
		return connection;
	}
		
	void Start() {
		DirectoryInfo dir = new DirectoryInfo("packets");
		int count = 0;
		foreach (FileInfo file in dir.GetFiles()) {
			if (count == index) {
				Debug.Log($"Packets from {file.FullName} {index}");
				reader = new BinaryReader(new FileStream(file.FullName, FileMode.Open));
				startFTime = Time.time;
				nextTime = startTime = reader.ReadInt32();
				return;
			}
			count++;
		}
		
		nextTime = int.MaxValue;
		StartCoroutine(Main.instance.Quit());
	}

	void Update() {
		// Timestamps are in milliseconds and the first packet goes out at once. With a first stamp
		// of 1000 and a next stamp of 1500, that packet is delivered 0.5 s after Start.
		while (Time.time - startFTime >= (nextTime - startTime) * 0.001f) {
			try {
				Debug.Log($"Server time {nextTime}");
				IPEndPoint sender = new IPEndPoint(0, 0);
				reader.Read(packetData, 0, 4);
				// Bytes 2 and 3 hold the body length, low byte first: 0x10 and 0x01 give 272, or
				// 276 bytes with the header.
				int packetLength = (packetData[2] | packetData[3] << 8) + 4;
				reader.Read(packetData, 4, packetLength - 4);
				// RECONNECT packets are read but never delivered.
				if (packetData[1] != PacketType.reconnect) action(sender, new InPacket(packetData, 0, packetLength));
				nextTime = reader.ReadInt32();
			} catch (Exception e) {
				// The end of the file ends its playback; any other error is reported first.
				if (!(e is EndOfStreamException)) Debug.LogException(e);
				reader.Close();
				index++;
				WorldObject.objects.Clear();
				SceneManager.LoadScene(SceneManager.GetActiveScene().name);
				// int.MaxValue keeps the loop condition false from here on.
				nextTime = int.MaxValue;
				break;
			}	
		}
	}

	public void Send(OutPacket packet) {
	}

}
