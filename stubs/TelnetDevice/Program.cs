// Stand-in for a telnet-controlled instrument, the device that TelnetCtrl talks to; it is no
// real instrument. It listens on 127.0.0.1 on the port given on the command line, answers each
// command line with "<command>: OK" and "\r\n", and exits when the peer closes.
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace TelnetDevice
{
	class Program
	{
		static void Main(string[] args)
		{
			var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
			listener.Start();
			using (TcpClient peer = listener.AcceptTcpClient())
			{
				var reader = new StreamReader(peer.GetStream());
				var writer = new StreamWriter(peer.GetStream()) { AutoFlush = true };
				string command;
				while ((command = reader.ReadLine()) != null)
				{
					if (command.Trim().Length > 0)
						writer.Write(command.Trim() + ": OK\r\n");
				}
			}
			listener.Stop();
		}
	}
}
