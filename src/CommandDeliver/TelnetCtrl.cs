using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace CommandDeliver
{
	public class TelnetCtrl : Controller
	{
		#region Fields
		private TcpClient telnetClient;
		private NetworkStream telnetStream;
		#endregion Fields

		#region Function
		/// <summary>
		/// 实现Telnet 连接
		/// 释放->创建TCPclient实例，设置缓存大小，连接方式
		/// 赋值设备流端点，开关线程
		/// 触发事件
		/// </summary>
		public override void Connect(string ip, int port)
		{
			if (string.IsNullOrEmpty(ip))return;

			try
			{
				Disconnect();

				// Send and receive time out after 10 seconds; buffers are 2048 bytes for sending
				// and 4096 for receiving.
				telnetClient = new TcpClient();	//创建tcpclient 实例
				telnetClient.SendTimeout = 10 * 1000;
				telnetClient.SendBufferSize = 2048;
				telnetClient.ReceiveTimeout = 10 * 1000;
				telnetClient.ReceiveBufferSize = 4096;
				telnetClient.Connect(ip, port);

				if (telnetClient.Connected)
				{
					telnetStream = telnetClient.GetStream();//声明并赋值设备流端点，.

					Initialize();//里面有个 发送 线程开关

					ChangeConnection(true);
				}
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
				Disconnect();
			}
		}

		/// <summary>
		/// 释放
		/// 停止收发线程、命令缓存、设备流
		/// 触发事件
		/// </summary>
		public override void Disconnect()
		{
			Release();	//状态位 终止发送线程
			if (telnetClient != null)
			{
				telnetClient.Close();
				telnetClient = null;
				ChangeConnection(false);
			}
		}

		/// <summary>
		/// 消息接收函数，在 Receive(start , close) 线程中执行。
		/// </summary>
		protected override void Receive()
		{
			try
			{
				while (m_isReceiving)	//若在接收中
				{
					// Every 20 ms pass sets the send event, even with no data, so the send loop is
					// paced by polling rather than by actual replies.
					if (telnetStream.CanRead)	//设备流 可读状态
					{
						while (telnetStream.DataAvailable)
						{//设备流缓存中的所有消息
							// Reads use chunks the size of ReceiveBufferSize, 4096 bytes here.
							byte[] data = new byte[telnetClient.ReceiveBufferSize];
							int n = telnetStream.Read(data, 0, data.Length);
							// Bytes are decoded as ASCII; values above 127 become '?'.
							m_strReceivedMessage += Encoding.ASCII.GetString(data, 0, n);
						}
						ShowMessage();//判断是否收取完毕，完毕则响应
						m_eventCanSendData.Set();
					}
					Thread.Sleep(20);
				}
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
				// The connection failed while still in use: release it on another thread, as
				// Release joins this one, so the state and the disconnect notice follow.
				if (m_isReceiving)
					new Thread(Disconnect).Start();
			}
		}

		/// <summary>
		/// 发送函数
		/// 在Send 线程中执行
		/// </summary>
		protected override void Send()
		{
			try
			{
				while (m_isSending)
				{
					if (!m_eventCanSendData.WaitOne(3 * 1000))
					{
						PrintLog.Log("[CommandDeliver] Wait receive timeout.");
						Retry();
					}
					Thread.Sleep(1);
					string cmd = PopCommand();
					if (m_isSending)
					{
						// An empty queue or an unwritable stream leads to the else branch and a
						// re-set event instead of a write.
						if (telnetStream.CanWrite && !string.IsNullOrEmpty(cmd))
						{
							m_strBackupCommand = cmd;
							byte[] data = Encoding.ASCII.GetBytes(cmd + Environment.NewLine);
							telnetStream.Write(data, 0, data.Length);// 设备流 输出
						}
						else
						{
							m_eventCanSendData.Set();
						}
						Thread.Sleep(20);
					}
				}
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
				// The write failed while still in use: release the connection on another thread,
				// as Release joins this one, so the state and the disconnect notice follow.
				if (m_isSending)
					new Thread(Disconnect).Start();
			}
		}
		#endregion Function

		public static IPAddress GetLocalAddress(string host)
		{
			IPHostEntry hostEntry = Dns.GetHostEntry(host);
			// Throws when the host has no addresses; otherwise the first IPv4 address is
			// preferred, falling back to the first entry.
			IPAddress address = hostEntry.AddressList[0];
			foreach (IPAddress ip in hostEntry.AddressList)
			{
				if (AddressFamily.InterNetwork == ip.AddressFamily)
				{
					address = ip;
					break;
				}
			}
			return address;
		}
	}
}
