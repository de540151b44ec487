/*
 * Base for the controllers: it holds a queue of text commands and raises events when the
 * connection changes and when text arrives. A subclass Connect opens its link and starts the
 * Receive and Send loops, usually through Initialize, and each loop runs on its own thread.
 * Send(string) appends to m_listCommand under m_objLock, and the send loops take commands from the
 * front with PopCommand. m_eventCanSendData paces sending: the receive paths set it, and on a
 * timeout Retry can put the last command back at the front. Release stops the send thread first,
 * then clears the queue, then stops the receive thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;

namespace CommandDeliver
{
	/// <summary>
	/// 控制器基础类型
	/// </summary>
	public abstract class Controller
	{
		// 结束符
		public static readonly string EOT = Encoding.ASCII.GetString(new byte[] { 4 });
		// 线程-收发、锁
		protected Thread m_threadSend;
		/// <summary>
		/// Loop flag for the send thread. Release clears it so that the loop in Send exits.
		/// </summary>
		protected bool m_isSending;
		protected Thread m_threadReceive;
		/// <summary>
		/// Loop flag for the receive thread. Release clears it before it joins that thread.
		/// </summary>
		protected bool m_isReceiving;
		// 重发、连接
		protected bool	m_isEnableRetry;
		/// <summary>
		/// Written only in ChangeConnection, so this value and the ConnectionHandler event stay in
		/// step.
		/// </summary>
		protected bool m_isConnected;

		/// <summary>
		/// 设置重发状态
		/// </summary>
		public bool EnableRetry
		{
			get { return m_isEnableRetry; }
			set	{ m_isEnableRetry = value; }
		}
		/// <summary>
		/// 获取连接状态
		/// </summary>
		public bool IsConnected
		{
			get { return m_isConnected; }
		}

		#region Abstract
		/// <summary>
		/// 连接 抽象方法
		/// </summary>
		public abstract void Connect(string strParam, int nParam);
		/// <summary>
		/// 释放连接 抽象方法
		/// </summary>
		public abstract void Disconnect();
		/// <summary>
		/// 接收 抽象方法
		/// </summary>
		protected abstract void Receive();
		/// <summary>
		/// 发送 抽象方法
		/// </summary>
		protected abstract void Send();
		#endregion Abstract

		#region Listenner ConnectionHandler
		public event ConnectStateHandler ConnectionHandler;

		/// <summary>
		/// IsConnected触发连接事件
		/// 用于：记录状态，调用连接
		/// </summary>
		/// <param name="isConnected"></param>
		protected void ChangeConnection(bool isConnected)
		{
			m_isConnected = isConnected;	//记录状态
			if (ConnectionHandler != null)
			{
				ConnectionHandler(this, isConnected);
			}
		}
		#endregion Listenner ConnectionHandler

		#region Listenner ReceiverHandler
		public event ReceiveMessageHandler ReceiverHandler;

		/// <summary>
		/// 当消息达到待结尾标识时触发事件
		/// 触发
		/// </summary>
		protected void ShowMessage()
		{
			// Partial reads build up in m_strReceivedMessage, and the event is raised only once
			// the whole text ends with a newline or EOT. For example, "OK" followed by "\r\n"
			// raises one event with "OK\r\n", and then the buffer is emptied.
			if (m_strReceivedMessage.EndsWith(Environment.NewLine)
				|| m_strReceivedMessage.EndsWith(EOT))//待结尾符
			{
				ShowMessage(m_strReceivedMessage);//触发
				m_strReceivedMessage = string.Empty;
			}
		}
        //接收方式，自定义
		protected void ShowMessage(string strMessage)
		{
			ShowMessage(this, strMessage);
		}
		/// <summary>
		/// The UDP controllers use this overload to pass the remote endpoint as the event sender.
		/// </summary>
		protected void ShowMessage(object sender, string strMessage)
		{
			if (ReceiverHandler != null)
			{
				ReceiverHandler(sender, strMessage);	//触发
			}
		}
        #endregion Listenner ReceiverHandler

        #region Destructor IDisposable
        /// <summary>
        /// 释放
        /// </summary>
        ~Controller()
		{
			// The finalizer runs the subclass Disconnect, which calls Release.
			Disconnect();
		}
		protected virtual void Release()
		{
			if (m_threadSend != null)
			{
				// Clearing the flag and then setting the event wakes a send loop that is blocked
				// in WaitOne, so Join can return within its 5 s limit. Abort runs after Join
				// returns, whether or not the thread has ended.
				m_isSending = false;//发送线程结束标志
				m_eventCanSendData.Set();//set 标志 可进行操作
				m_threadSend.Join(5 * 1000);
				m_threadSend.Abort();
				m_threadSend = null;
			}
			// Commands still in the queue are dropped on release.
			ClearCommand();

			if (m_threadReceive != null)
			{
				m_isReceiving = false;
				m_threadReceive.Join(5 * 1000);
				m_threadReceive.Abort();
				m_threadReceive = null;
			}
		}
		#endregion Destructor
		#region Function
		/// <summary>
		/// 初始化
		/// 开启收发线程
		/// </summary>
		protected virtual void Initialize()
		{
			m_isReceiving = true;
			m_threadReceive = new Thread(Receive);
			m_threadReceive.Start();
			// The send thread starts one second after the receive thread.
			Thread.Sleep(1000);

			m_isSending = true;
			m_threadSend = new Thread(Send);
			m_threadSend.Start();
		}
		/// <summary>
		/// 重发
		/// 发出不成功的情况下系统将最后一次发送的命令压入发送命令缓存的最顶层,等待下一次发送.
		/// </summary>
		protected virtual void Retry()
		{
			if (!m_isEnableRetry)
				return;
			PrintLog.Log("[CommandDeliver] Retry Command = {0}", m_strBackupCommand);
			lock (m_objLock)
			{
				// Putting the command at index 0 makes PopCommand return it next. Because the
				// backup is emptied here, a second timeout before another write inserts an empty
				// string, which the send loops skip.
				m_listCommand.Insert(0, m_strBackupCommand);
				m_strBackupCommand = string.Empty;
			}
		}
		/// <summary>
		/// 以单件方式发送消息
		/// 把命令加入到发送缓冲
		/// </summary>
		/// <param name="strCommand"></param>
		public void Send(string strCommand)
		{
			PushCommand(strCommand);
		}

		protected void PushCommand(string cmd)
		{
			lock (m_objLock)
			{
				m_listCommand.Add(cmd);		//添加至发送缓存
			}
		}

		/// <summary>
		/// Takes from the front, so commands go out first in, first out. Returns an empty string
		/// when the queue is empty.
		/// </summary>
		protected string PopCommand()
		{
			string strCommand = string.Empty;
			lock (m_objLock)
			{
				if (0 < m_listCommand.Count)
				{
					strCommand = m_listCommand[0];
					m_listCommand.RemoveAt(0);
				}
			}
			return strCommand;
		}

		protected void ClearCommand()
		{
			lock (m_objLock)
			{
				m_listCommand.Clear();
			}
		}
		#endregion Function

		
		#region Field
		protected List<string> m_listCommand = new List<string>();
		protected object m_objLock = new object();
		/// <summary>
		/// Starts unsignalled, and each Set releases a single WaitOne.
		/// </summary>
		protected AutoResetEvent m_eventCanSendData = new AutoResetEvent(false);
		protected string m_strReceivedMessage = string.Empty;
		/// <summary>
		/// The last command written by a send loop, kept for Retry.
		/// </summary>
		protected string m_strBackupCommand = string.Empty;
		#endregion Field
	}
	
}
