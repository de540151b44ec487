using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
	/// <summary>
	/// Waits for what the library's threads do, and finds free loopback ports.
	/// </summary>
	static class Poll
	{
		public static bool Until(Func<bool> condition, int timeoutMs = 15000)
		{
			DateTime end = DateTime.Now.AddMilliseconds(timeoutMs);
			while (!condition())
			{
				if (DateTime.Now > end)
					return false;
				Thread.Sleep(50);
			}
			return true;
		}

		public static int FreeTcpPort()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return port;
		}

		public static int FreeUdpPort()
		{
			using (var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
			{
				return ((IPEndPoint)udp.Client.LocalEndPoint).Port;
			}
		}
	}

	/// <summary>
	/// Collects the text that a ReceiveMessageHandler event raises.
	/// </summary>
	class Messages
	{
		private List<string> m_listText = new List<string>();

		public void Add(object sender, string text)
		{
			lock (m_listText)
			{
				m_listText.Add(text);
			}
		}

		public string Text
		{
			get { lock (m_listText) { return string.Concat(m_listText); } }
		}
	}
}
