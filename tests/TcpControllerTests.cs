/*
 * Tests Server and Client over real TCP sockets on this host. xUnit creates a new instance for
 * each test, so each test gets its own Server, Client and collectors, wired up in the constructor
 * and disposed afterwards. ConnectAsPattern is the common start: it listens on a free port,
 * connects, sets the role and waits for the server's confirmation. The file tests compare received
 * bytes with known data, and the last test plays the server by hand so it can split the client's
 * incoming stream at chosen points.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using CtrlUtility;
using TcpController;
using Xunit;

namespace Tests
{
	public class TcpControllerTests : IDisposable
	{
		private Server m_server = new Server();
		private Client m_client = new Client();
		private Messages m_atServer = new Messages();
		private Messages m_atClient = new Messages();

		public TcpControllerTests()
		{
			m_server.ServerReceiveHandler += m_atServer.Add;
			m_client.MessageReceived += m_atClient.Add;
		}

		public void Dispose()
		{
			m_client.Dispose();
			m_server.Dispose();
		}

		/// <summary>
		/// Connects the client to the server on this host's name as a pattern generator, and
		/// waits for the server to answer with the role it registered.
		/// </summary>
		private void ConnectAsPattern()
		{
			// FreeTcpPort releases the port before StartListen binds it, so another process could
			// take it in between.
			int port = Poll.FreeTcpPort();
			m_server.StartListen(port);
			Assert.True(m_server.IsListening);
			m_client.Connect(Dns.GetHostName(), port);
			// The role is set after Connect. Waiting for the server to echo "ClientType = PATTERN"
			// ensures the role is registered before any SendMessage aims at it.
			m_client.ClientType = ROLE_TYPE.PATTERN;
			Assert.True(Poll.Until(() => m_atClient.Text.Contains("ClientType = PATTERN")), m_atClient.Text);
		}

		private static bool SameBytes(string path, byte[] expected)
		{
			try
			{
				// A file can exist while it is still being written. A read that fails, or bytes
				// that do not yet match, count as "not yet", and Poll.Until tries again.
				return File.Exists(path) && File.ReadAllBytes(path).SequenceEqual(expected);
			}
			catch (IOException)
			{
				return false;
			}
		}

		[Fact]
		public void ServerSendsToClientOfRoleAndDropsItOnDispose()
		{
			ConnectAsPattern();
			Assert.Equal(1, m_server.ClientCounts);

			m_server.SendMessage(ROLE_TYPE.MATRIX, "to matrix");
			m_server.SendMessage(ROLE_TYPE.PATTERN, "to pattern");
			Assert.True(Poll.Until(() => m_atClient.Text.Contains("to pattern")), m_atClient.Text);
			// This check runs only after "to pattern" has arrived. That message was sent after the
			// one for MATRIX, and no client holds the MATRIX role.
			Assert.DoesNotContain("to matrix", m_atClient.Text);

			m_client.Send("from pattern");
			Assert.True(Poll.Until(() => m_atServer.Text.Contains("from pattern")), m_atServer.Text);

			m_client.Dispose();
			// Disposing the client is expected to make the server remove it, so the count falls
			// from 1 to 0.
			Assert.True(Poll.Until(() => m_server.ClientCounts == 0));
		}

		[Fact]
		public void FilesArriveByteForByteBothWays()
		{
			// A fresh GUID folder keeps each run's server and client directories apart, and the
			// folder is deleted at the end.
			string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			m_server.FileDirectory = Directory.CreateDirectory(Path.Combine(root, "server")).FullName;
			m_client.FileDirectory = Directory.CreateDirectory(Path.Combine(root, "client")).FullName;
			var random = new Random();
			byte[] down = new byte[20000];
			byte[] up = new byte[20000];
			// Random content makes any byte lost, added or reordered in transfer show up in the
			// comparison.
			random.NextBytes(down);
			random.NextBytes(up);
			File.WriteAllBytes(Path.Combine(root, "down.jpg"), down);
			File.WriteAllBytes(Path.Combine(root, "up.jpg"), up);
			ConnectAsPattern();

			m_server.SendFile(ROLE_TYPE.PATTERN, Path.Combine(root, "down.jpg"));
			// This text follows the file on the same connection. It can only arrive whole if the
			// client reads exactly the file's length and no further.
			m_server.SendMessage(ROLE_TYPE.PATTERN, "after the file");
			Assert.True(Poll.Until(() => SameBytes(Path.Combine(m_client.FileDirectory, "down.jpg"), down)));
			Assert.True(Poll.Until(() => m_atClient.Text.Contains("after the file")), m_atClient.Text);

			m_client.SendFile(Path.Combine(root, "up.jpg"));
			Assert.True(Poll.Until(() => SameBytes(Path.Combine(m_server.FileDirectory, "up.jpg"), up)));
			Directory.Delete(root, true);
		}

		[Fact]
		public void FileReadWithItsCommandArrivesWhole()
		{
			var peer = new TcpListener(IPAddress.Loopback, 0);
			peer.Start();
			string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
			m_client.FileDirectory = dir;
			m_client.Connect("localhost", ((IPEndPoint)peer.LocalEndpoint).Port);
			// The 256 bytes 0 to 255, each appearing once.
			byte[] file = Enumerable.Range(0, 256).Select(i => (byte)i).ToArray();
			using (TcpClient server = peer.AcceptTcpClient())
			{
				NetworkStream stream = server.GetStream();
				// The command's read holds the whole file, then only 3 bytes of the length.
				foreach (int split in new[] { 8 + file.Length, 3 })
				{
					// The wire format is a command line, an 8-byte length in the machine's byte
					// order, the file bytes, and then the next command line.
					byte[] command = Encoding.ASCII.GetBytes("[server]: SendFile = sent" + split + ".jpg\r\n");
					byte[] data = command.Concat(BitConverter.GetBytes((long)file.Length)).Concat(file)
						.Concat(Encoding.ASCII.GetBytes("[server]: After = " + split + "\r\n")).ToArray();
					// The first write ends split bytes after the command. With 8 + 256 = 264 it
					// carries the length and the whole file. With 3 it stops after 3 of the 8
					// length bytes, so the client must wait for the other 5.
					stream.Write(data, 0, command.Length + split);
					// The pause makes it likely that the two writes arrive as separate reads on
					// the client.
					Thread.Sleep(200);
					stream.Write(data, command.Length + split, data.Length - command.Length - split);
					Assert.True(Poll.Until(() => SameBytes(Path.Combine(dir, "sent" + split + ".jpg"), file)));
					// The After line comes right behind the file in the second write, and it has
					// to be handled as a message once the file is complete.
					Assert.True(Poll.Until(() => m_atClient.Text.Contains("After = " + split)), m_atClient.Text);
				}
			}
			peer.Stop();
			Directory.Delete(dir, true);
		}
	}
}
