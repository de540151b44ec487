using System;
using System.Net;
using System.Threading;
using CommandDeliver;
using CtrlUtility;
using TcpController;

namespace Example
{
	/// <summary>
	/// Sends two commands to a telnet instrument on 127.0.0.1 at the port given first, then has a
	/// Server send a message to the Client of one role.
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			var handler = new DeliverHandler(CTRL_TYPE.TELNET);
			handler.MessageReceived += (sender, msg) => Console.Write(msg);
			handler.Connect("127.0.0.1", int.Parse(args[0]));
			handler.Send("*IDN?");
			handler.Send("MEAS:VOLT?");
			Thread.Sleep(2000);
			handler.Disconnect();

			var server = new Server();
			server.ServerConnectHandler += (sender, connected) => Console.WriteLine("server: connected = " + connected);
			server.ServerReceiveHandler += (sender, msg) => Console.Write("server: " + msg);
			server.StartListen(CtrlConstants.MSG_PORT);
			var client = new Client();
			client.MessageReceived += (sender, msg) => Console.Write("client: " + msg);
			client.Connect(Dns.GetHostName(), CtrlConstants.MSG_PORT);
			client.ClientType = ROLE_TYPE.PATTERN;
			Thread.Sleep(1000);
			server.SendMessage(ROLE_TYPE.PATTERN, "[server]: Pattern = ColorBar");
			client.Send("[pattern]: Status = Ready");
			Thread.Sleep(1000);
			server.Dispose();
			client.Dispose();
		}
	}
}
