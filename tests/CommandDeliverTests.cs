/*
 * Tests the command-delivery library against peers started on loopback: a thread that answers TCP
 * lines, a UDP echo server, a serial port that does not exist, and the enum and trace helpers.
 * Replies come in on the library's own threads, so each test collects event text in a Messages
 * object and polls the joined text with Poll.Until. The finally blocks disconnect the handler
 * before stopping its peer, and the tests then expect the log to end with the disconnect line.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CommandDeliver;
using CtrlUtility;
using Xunit;

namespace Tests
{
	public class CommandDeliverTests
	{
		enum Sample
		{
			[Description("the first")]
			First,
			Second
		}

		[Fact]
		public void TelnetSendsQueuedCommandsAndRaisesReplies()
		{
			var idle = new DeliverHandler(CTRL_TYPE.TELNET);
			var none = new Messages();
			idle.MessageReceived += none.Add;
			// An empty host is expected to fail without a trace: the handler is not connected and
			// no event text is raised at all.
			idle.Connect("", 23);
			Assert.False(idle.IsConnected);
			Assert.Equal("", none.Text);

			// The instrument: answers each line it is sent.
			var listener = new TcpListener(IPAddress.Loopback, 0);
			// Port 0 lets the system choose a free port. Starting the listener before Connect
			// means the port is bound by the time the handler dials it, and the port is read back
			// from LocalEndpoint.
			listener.Start();
			// The thread is a background thread, so a thread still blocked in AcceptTcpClient or
			// ReadLine cannot keep the test process alive.
			var device = new Thread(() =>
			{
				using (TcpClient peer = listener.AcceptTcpClient())
				{
					var reader = new StreamReader(peer.GetStream());
					var writer = new StreamWriter(peer.GetStream()) { AutoFlush = true };
					string line;
					// A "bye" line ends the loop, and the using block then closes the socket. This
					// is what makes the handler's later sends fail.
					while ((line = reader.ReadLine()) != null && line != "bye")
						writer.Write("reply to " + line + "\r\n");
				}
			}) { IsBackground = true };
			device.Start();

			var handler = new DeliverHandler(CTRL_TYPE.TELNET);
			var log = new Messages();
			handler.MessageReceived += log.Add;
			try
			{
				handler.Connect("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
				// Every event is expected to begin with "[host]: ", and a successful connect
				// raises a "Connect" line.
				Assert.True(Poll.Until(() => log.Text.Contains("[127.0.0.1]: Connect\r\n")), log.Text);
				handler.Send("first");
				handler.Send("second");
				Assert.True(Poll.Until(() => log.Text.Contains("reply to second")), log.Text);
				// One event may carry both replies, so the order is read from the joined text.
				string text = log.Text;
				int first = text.IndexOf("[127.0.0.1]: reply to first");
				Assert.True(0 <= first && first < text.IndexOf("reply to second"), text);

				// The instrument drops the connection: the writes that follow fail.
				handler.Send("bye");
				// The peer may not be seen as closed on the first write after "bye", so two more
				// sends give the handler further writes that can fail before IsConnected is
				// polled.
				handler.Send("lost");
				handler.Send("lost again");
				Assert.True(Poll.Until(() => !handler.IsConnected), log.Text);
			}
			finally
			{
				handler.Disconnect();
				listener.Stop();
			}
			// The disconnect line has to be the last text raised, so no event may follow
			// Disconnect.
			Assert.EndsWith("[127.0.0.1]: Disconnect\r\n", log.Text);
			Assert.False(handler.IsConnected);
		}

		[Fact]
		public void Rs232WithMissingPortStaysDisconnected()
		{
			var handler = new DeliverHandler(CTRL_TYPE.RS232);
			handler.Connect("/dev/ttyNoSuchPort", 9600);
			Assert.False(handler.IsConnected);
		}

		[Fact]
		public void UdpTelnetIsAnsweredByUdpServerEcho()
		{
			// The port is bound and released before use, so another process could take it in
			// between.
			int port = Poll.FreeUdpPort();
			var echo = new UDPServer();
			var handler = new DeliverHandler(CTRL_TYPE.UDP_TELNET);
			var log = new Messages();
			handler.MessageReceived += log.Add;
			try
			{
				echo.Connect(port);
				handler.Connect("127.0.0.1", port);
				Assert.True(Poll.Until(() => log.Text.Contains("[127.0.0.1]: Connect\r\n")), log.Text);
				handler.Send("dev:ping");
				// For "dev:ping" the expected reply is "FromServer:ping", raised with the host
				// prefix.
				Assert.True(Poll.Until(() => log.Text.Contains("[127.0.0.1]: FromServer:ping\r\n")), log.Text);
			}
			finally
			{
				handler.Disconnect();
				echo.Disconnect();
			}
			Assert.EndsWith("[127.0.0.1]: Disconnect\r\n", log.Text);
		}

		[Fact]
		public void UdpServerSendsQueuedCommandToLatestSender()
		{
			int port = Poll.FreeUdpPort();
			var server = new UdpServer();
			var ctrl = new UdpCtrl();
			var atServer = new Messages();
			var atCtrl = new Messages();
			server.ReceiverHandler += atServer.Add;
			ctrl.ReceiverHandler += atCtrl.Add;
			try
			{
				server.Connect(port);
				ctrl.Connect("127.0.0.1", port);
				ctrl.Send("hello");
				Assert.True(Poll.Until(() => atServer.Text.Contains("hello")));
				// Send takes no address, so it is expected to reach the last sender. That is why
				// the "hello" from ctrl has to arrive before this call.
				server.Send("status");
				Assert.True(Poll.Until(() => atCtrl.Text.Contains("status")));
			}
			finally
			{
				ctrl.Disconnect();
				server.Disconnect();
			}
		}

		[Fact]
		public void EnumHelperParsesNamesAndReadsDescriptions()
		{
			CTRL_TYPE type;
			Assert.True(EnumHelper.EnumTryParse("RS232", out type));
			Assert.Equal(CTRL_TYPE.RS232, type);
			// Lowercase input is accepted, so names are matched without regard to case.
			Assert.True(EnumHelper.EnumTryParse("udp_telnet", out type));
			Assert.Equal(CTRL_TYPE.UDP_TELNET, type);
			Assert.False(EnumHelper.EnumTryParse("SERIAL", out type));
			// A failed parse leaves the out value at the enum's default.
			Assert.Equal(default(CTRL_TYPE), type);

			// The Description attribute is returned when present; otherwise the member name is
			// returned.
			Assert.Equal("the first", EnumHelper.GetEnumDescription(Sample.First));
			Assert.Equal("Second", EnumHelper.GetEnumDescription(Sample.Second));
		}

		[Fact]
		public void PrintLogWritesCallerAndMessageToTrace()
		{
			var text = new StringWriter();
			var listener = new TextWriterTraceListener(text);
			Trace.Listeners.Add(listener);
			try
			{
				int value;
				// The failed parse of "x" into int is expected to write a trace line with
				// "Exception =" and the caller's name. Flush pushes that line into the
				// StringWriter before it is read.
				Assert.False(EnumHelper.EnumTryParse("x", out value));
				listener.Flush();
			}
			finally
			{
				// The listener is removed so that trace output from later tests does not go into
				// this writer.
				Trace.Listeners.Remove(listener);
			}
			string line = text.ToString().Split('\n').FirstOrDefault(l => l.Contains("Exception ="));
			Assert.NotNull(line);
			Assert.Contains("EnumTryParse", line);
		}
	}
}
