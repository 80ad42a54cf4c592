/*
 * Keeps a static table of TCP connections keyed by remote endpoint and drives them from a
 * per-frame Update. Each Connection splits incoming bytes into packets that start with the byte 42
 * and carry a little-endian 16-bit body length in bytes 2–3, and hands them to its callback.
 * Outgoing packets are queued and written across later updates. Failures are reported by calling
 * the callback with two nulls.
 */
using UnityEngine;
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

public class TCP
{
	public static void Destroy()
	{
		foreach (KeyValuePair<IPEndPoint, Connection> pair in connections)
			pair.Value.Close();
		connections.Clear();
	}
	
	public static void Update()
	{
		foreach (KeyValuePair<IPEndPoint, Connection> pair in connections)
			pair.Value.Update();
	}
	
	public static Connection CreateConnection(string host, int port, Action<IPEndPoint, InPacket> action)
	{
		Connection connection = new Connection(host, port, action);
		// A second connection to the same endpoint replaces the earlier entry in the table.
		connections[connection.GetAddr()] = connection;
		return connection;
	}
	
	static Dictionary<IPEndPoint, Connection> connections = new Dictionary<IPEndPoint, Connection>();
	
	public class Connection : BaseConnection
	{
		TcpClient tcpClient;
		IPEndPoint addr;
		Action<IPEndPoint, InPacket> action;
		
		public Connection(string host, int port, Action<IPEndPoint, InPacket> action)
		{
			tcpClient = new TcpClient();
			// Resolve hostname
			IPAddress[] addrs = Dns.GetHostAddresses(host);
			Debug.Log("Get address " + host + "->" + addrs[0] + ", port " + port);
			// Only the first resolved address is used.
			addr = new IPEndPoint(addrs[0], port);
			try
			{
				tcpClient.Connect(addr);
				tcpClient.Client.Blocking = true;
				tcpClient.Client.NoDelay = true;
				// The field is set only on success. After a failed connect, Connected stays false,
				// so Update never uses the null field.
				this.action = action;
			}
			catch (Exception e)
			{
				Debug.LogException(e);
				action(null, null);
			}
		}
		
		int head;
		int tail;
		Queue<Resend> resend = new Queue<Resend>();
		// Holds the largest packet that the 16-bit body length allows.
		byte[] packetData = new byte[65535 + 4];
		
		public void Update()
		{
			if (tcpClient.Connected)
			{
				// A readable socket with no bytes available means the peer has closed the
				// connection.
				if (tcpClient.Client.Poll(1, SelectMode.SelectRead) && tcpClient.Client.Available == 0)
				{
					action(null, null);
					tcpClient.Close();
					return;
				}
				try
				{
					var stream = tcpClient.GetStream();
					if (stream.DataAvailable)
					{
						// The read is capped at the free space after tail. The buffer holds a whole
						// packet, so after the move below one always completes.
						tail += stream.Read(packetData, tail, Math.Min(tcpClient.Client.Available, packetData.Length-tail));
						while (tail >= head + 4)
						{
							// Any other first byte reports failure and stops parsing for this
							// update.
							if (packetData[head] != 42) {
								action(null, null);
								return;
							}
							// Example: bytes 0x10 and 0x01 give a body of 0x0110 = 272 bytes, so
							// the packet is 276 bytes in total.
							int length = (packetData[head+2] | packetData[head+3] << 8) + 4;
							if (tail - head < length)
								break;
							action(addr, new InPacket(packetData, head, length));
							head += length;
						}

						// A trailing partial packet is moved to the front so the next read can
						// append to it.
						if (head != tail)
							Array.Copy(packetData, head, packetData, 0, tail - head);
						
						tail -= head;
						head = 0;
					}
					// Resend
					if (resend.Count != 0) {
						Resend next = resend.Peek();
						// Send may write only part of the buffer. The offset records progress, and
						// only the queue head is sent, so packets leave in order.
						next.offset += tcpClient.Client.Send(next.packet.GetBuffer(), next.offset, next.packet.GetLength() - next.offset, SocketFlags.None);
						if (next.offset == next.packet.GetLength())
							resend.Dequeue();
					}
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					action(null, null);
				}
			}
		}
		
		public void Send(OutPacket packet)
		{
			// The length field excludes the 4-byte header. For example, a 300-byte packet stores
			// 296 as 0x28, 0x01.
			int length = packet.GetLength() - 4;
			packet.GetBuffer()[2] = (byte)length;
			packet.GetBuffer()[3] = (byte)(length >> 8);
			resend.Enqueue(new Resend(packet));
		}
		
		public void Close()
		{
			tcpClient.Close();
		}
		
		public IPEndPoint GetAddr() { return addr; }
		
		class Resend
		{
			public OutPacket packet;
			public int offset;
			
			public Resend(OutPacket packet)
			{
				this.packet = packet;
			}
		}
	}
}
