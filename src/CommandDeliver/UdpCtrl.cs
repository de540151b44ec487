/*
 * Three UDP controllers that exchange text datagrams, encoded with ANSI_CODEPAGE except for the
 * UDPServer replies. UdpCtrl sends to a fixed remote address from an unbound client and raises
 * each received datagram with its source endpoint as the event sender. UdpServer inherits that
 * send loop but binds a local port, so queued commands go to whoever sent last. UDPServer binds a
 * port, runs only its receive loop, and answers each datagram directly. None of the UDP send loops
 * waits on m_eventCanSendData; they poll the queue every 20 ms.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using CtrlUtility;
using System.Threading;

namespace CommandDeliver
{
	/// <summary>
	/// UDPServer继承自Controller
	/// 收到消息后向发送方回复
	/// </summary>
	public class UDPServer : Controller
	{
		#region Fields
		private UdpClient udpClient;
		/// <summary>
		/// Receive(ref) overwrites this with each datagram's source, and replies go there.
		/// </summary>
		private IPEndPoint ipEndPoint;
		#endregion Fields

		public void Connect(int nPort)
		{
			try
            {//获取ipendpoint供连接
                // Starts as Any with the local port until the first datagram arrives.
                ipEndPoint = new IPEndPoint(IPAddress.Any, nPort);
                udpClient = new UdpClient(nPort);
				udpClient.Client.SendTimeout = 10 * 1000;
				udpClient.Client.SendBufferSize = 2048;
				udpClient.Client.ReceiveTimeout = 10 * 1000;
				udpClient.Client.ReceiveBufferSize = 4096;
				udpClient.EnableBroadcast = true;

				// The override below starts only the receive thread, without the one-second pause
				// of the base version.
				Initialize();

				ChangeConnection(true);
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
				Disconnect();
			}
		}

		public override void Connect(string strParam, int nParam)
		{
			// strParam is ignored; nParam is the local port to bind.
			Connect(nParam);
		}

		protected override void Initialize()
		{
			m_isReceiving = true;
			m_threadReceive = new Thread(Receive);
			m_threadReceive.Start();
		}

		#region Function
		public override void Disconnect()
		{
			Release();

			if (udpClient != null)
			{
				udpClient.Close();
				udpClient = null;
				ChangeConnection(false);
			}
		}

		protected override void Receive()
		{
			try
			{
				while (m_isReceiving)
				{
					// Checking Available keeps the loop from blocking in Receive, so m_isReceiving
					// is re-checked every 20 ms.
					if (0 < udpClient.Available)
					{
						byte[] data = udpClient.Receive(ref ipEndPoint);
						string str = Encoding.GetEncoding(UdpCtrl.ANSI_CODEPAGE).GetString(data);

						ShowMessage(ipEndPoint, str);

						// The reply carries the text after the last colon. For example,
						// "SET:VOL:5" is answered with "FromServer:5" plus a newline, and text
						// without a colon is echoed whole.
						str = str.Split(':').Last();
						byte[] msg = Encoding.ASCII.GetBytes("FromServer:" + str + Environment.NewLine);
						udpClient.Send(msg, msg.Length, ipEndPoint);
					}
					Thread.Sleep(20);
				}
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
				// Receiving failed while still in use: release on another thread, as Release
				// joins this one, so the state and the disconnect notice follow.
				if (m_isReceiving)
					new Thread(Disconnect).Start();
			}
		}

		protected override void Send()
		{
			try
			{
				// No wait on m_eventCanSendData; the queue is polled every 20 ms.
				while (m_isSending)
				{
					string cmd = PopCommand();
					if (!string.IsNullOrEmpty(cmd))
					{
						byte[] msg = Encoding.GetEncoding(UdpCtrl.ANSI_CODEPAGE).GetBytes(cmd + Environment.NewLine);
						udpClient.Send(msg, msg.Length, ipEndPoint);
					}
					Thread.Sleep(20);
				}
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
			}
		}
		#endregion Function
	}

	/// <summary>
	/// UdpCtrl , 
	/// UdpCtrl作为父类,对Client提供connect,disconnect,receive,send(override)
	/// </summary>
	public class UdpCtrl : Controller
	{
		#region Fields
		/// <summary>
		/// Code page used both to decode received datagrams and to encode sent ones.
		/// </summary>
		public static readonly int ANSI_CODEPAGE = 28591;

		protected UdpClient			udpClient;
		protected IPEndPoint		ipEndPoint;
		#endregion Fields

		#region Function

        /// <summary>
        /// 连接，创建udp客户端实例
        /// </summary>
        /// <param name="strHostIP"></param>
        /// <param name="nPort"></param>
		public override void Connect(string strHostIP, int nPort)
		{
			try
			{
				// Closes a previous socket and its threads, as the other controllers do.
				Disconnect();

				// Only a literal IP address parses. A host name throws, the catch calls
				// Disconnect, and no connect event is raised.
				IPAddress address = IPAddress.Parse(strHostIP);
                PrintLog.Log("HostIP = {0}", address);
				
				// 设置远程IP
				ipEndPoint = new IPEndPoint(address, nPort);
				// 创建UdpClient实例
				udpClient = new UdpClient();//"remote" Client
				// 初始化 开启收发线程
				Initialize();
				// Raised without any datagram exchanged, since UDP has no handshake.
				ChangeConnection(true);
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
				Disconnect();
			}
		}

		public override void Disconnect()
		{
			// 收发线程终止
			Release();
			
			if (udpClient != null)
			{
				udpClient.Close();
				udpClient = null;
				ChangeConnection(false);
			}
		}

		protected override void Receive()
		{
			try
			{
				while (m_isReceiving)
				{
					if (0 < udpClient.Available)// 当前客户端可用
					{
						// Replaces the remote endpoint with the datagram's source, so later
						// commands go to that sender.
						byte[] data = udpClient.Receive(ref ipEndPoint);
						// 按 ANSI_CODEPAGE 编码将收到的字节转换为字符串
						string str = Encoding.GetEncoding(ANSI_CODEPAGE).GetString(data);
						// 触发收到消息响应
						ShowMessage(ipEndPoint, str);
					}
					Thread.Sleep(20);
				}
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
				// Receiving failed while still in use: release on another thread, as Release
				// joins this one, so the state and the disconnect notice follow.
				if (m_isReceiving)
					new Thread(Disconnect).Start();
			}
		}

        /// <summary>
        /// 发送
        /// </summary>
		protected override void Send()
		{
			try
			{
				// Sends as soon as a command is queued, without waiting for a reply.
				while (m_isSending)
				{
					string cmd = PopCommand();
					if (!string.IsNullOrEmpty(cmd))
					{ 
						// 与设备通讯格式，编码格式判断
						byte[] msg = Encoding.GetEncoding(ANSI_CODEPAGE).GetBytes(cmd + Environment.NewLine);
						udpClient.Send(msg, msg.Length, ipEndPoint);
					}
					Thread.Sleep(20);
				}
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
			}
		}
		#endregion Function
	}

	public class UdpServer : UdpCtrl
	{
		/// <summary>
		/// Binds nPort locally. Queued commands go to ipEndPoint, which is Any until the first
		/// datagram's sender replaces it.
		/// </summary>
		public void Connect(int nPort)
		{
			try
			{
				ipEndPoint = new IPEndPoint(IPAddress.Any, nPort);
				udpClient = new UdpClient(nPort);
				// The inherited Initialize starts both the receive and the send thread.
				Initialize();
				ChangeConnection(true);
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
				Disconnect();
			}
		}

		public override void Connect(string strParam, int nParam)
		{
			Connect(nParam);
		}

		
		protected override void Receive()
		{
			try
			{
				while (m_isReceiving)
				{
					if (0 < udpClient.Available)
					{
						byte[] data = udpClient.Receive(ref ipEndPoint);
						string str = Encoding.GetEncoding(ANSI_CODEPAGE).GetString(data);

						ShowMessage(ipEndPoint, str);
					}
					Thread.Sleep(20);
				}
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
				// Receiving failed while still in use: release on another thread, as Release
				// joins this one, so the state and the disconnect notice follow.
				if (m_isReceiving)
					new Thread(Disconnect).Start();
			}
		}

		private List<IPEndPoint> m_listClient = new List<IPEndPoint>();
	}
}
