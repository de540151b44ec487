using System;
using CtrlUtility;

namespace CommandDeliver
{
	/// <summary>
	/// 功能实现
	/// 使控制器实例化,设置 Connect、Disconnect、Send等接口
	/// </summary>
	public class DeliverHandler
	{
		#region 成员
		/// <summary>
		/// Null when the constructor was given a type other than TELNET, RS232 or UDP_TELNET;
		/// every public member checks for that and then does nothing.
		/// </summary>
		private Controller		m_ctrlDeliver;
		private bool			m_isForceConnect = false;

		public event ReceiveMessageHandler MessageReceived;	//接收到数据的响应函数

		#region 属性
		/// <summary>
		/// 获取调用者所设置控制器类型
		/// </summary>
		public CTRL_TYPE DeliverType { get; private set; }		//控制器枚举
		public string CtrlName { get; private set; }
		public bool IsConnected { get; private set; }
		/// <summary>
		/// Reads false and ignores writes while no controller exists.
		/// </summary>
		public bool EnableRetry
		{
			get	{ return m_ctrlDeliver != null && m_ctrlDeliver.EnableRetry; }
			set	{ if (m_ctrlDeliver != null) m_ctrlDeliver.EnableRetry = value; }
		}
		#endregion 属性

		#endregion 成员
		#region 构造
		/// <summary>
		/// 参数绑定
		/// 参数1: type 用于绑定所选择控制器的类型
		/// </summary>
		public DeliverHandler(CTRL_TYPE type)
		{
			DeliverType = type;			// 参数绑定
			InitialController();		// 初始化
		}
		/// <summary>
		/// 析构
		/// </summary>
		~DeliverHandler()
		{
			// The finalizer runs on the finalizer thread, so Disconnect here may join and abort
			// the worker threads from there.
			ReleaseController();
		}
		#endregion 构造

		#region Private Method
		/// <summary>
		/// 初始化
		/// </summary>
		private void InitialController()
		{
			// Detaches any previous controller first so its events cannot reach this handler
			// twice.
			ReleaseController();
			switch (DeliverType)
			{
				case CTRL_TYPE.TELNET:
					m_ctrlDeliver = new TelnetCtrl();
					break;
				case CTRL_TYPE.RS232:
					m_ctrlDeliver = new RS232Ctrl();
					break;
				case CTRL_TYPE.UDP_TELNET:
					m_ctrlDeliver = new UdpCtrl();
					break;
				// Unknown types leave m_ctrlDeliver null.
				default:
					return;
			}

			m_ctrlDeliver.ConnectionHandler += OnConnected;
			m_ctrlDeliver.ReceiverHandler += OnReceived;
		}

		/// <summary>
		/// 释放
		/// </summary>
		private void ReleaseController()
		{
			Disconnect();

			if (m_ctrlDeliver != null)
			{
				m_ctrlDeliver.ConnectionHandler -= OnConnected;
				m_ctrlDeliver.ReceiverHandler -= OnReceived;
				m_ctrlDeliver = null;
			}
		}
		#endregion Private Method

		#region Public Method
		/// <summary>
		/// 功能实现连接
		/// 用于：连接控制机器与设备端
		/// </summary>
		/// <param name="str">连接文本内容，如IP地址</param>
		/// <param name="integer">端口</param>
		public void Connect(string str, int integer, bool force = false)
		{
			// CtrlName is stored even when no connect is attempted, so later messages carry this
			// prefix.
			CtrlName = str;
			m_isForceConnect = force;

			if (m_ctrlDeliver != null)
			{
				// A forced connect reconnects even when already connected; controllers call
				// Disconnect inside Connect first.
				if (!IsConnected || m_isForceConnect)
				{
					m_ctrlDeliver.Connect(str, integer);
				}
			}
			// Only the notices of this connect are suppressed.
			m_isForceConnect = false;
		}

		/// <summary>
		/// 功能实现关闭
		/// 用于：执行设备端连接关闭操作
		/// </summary>
		public void Disconnect()
		{
			// Only a connected controller is told to disconnect, because IsConnected follows the
			// controller's own ConnectionHandler reports.
			if (m_ctrlDeliver != null
				&& IsConnected)
			{
				m_ctrlDeliver.Disconnect();
			}

			// Clearing the flag lets the next disconnect notice be reported again.
			m_isForceConnect = false;
		}

		/// <summary>
		/// 功能实现发送
		/// 用于：设备端之间的数据互发
		/// </summary>
		/// <param name="msg">发编辑的消息内容</param>
		public void Send(string msg)
		{
			if (m_ctrlDeliver != null)
			{
				m_ctrlDeliver.Send(msg);
			}
		}
		#endregion Public Method
		#region Event

		/// <summary>
		/// 消息收取完毕 触发接收函数
		/// </summary>
		private void OnReceived(object sender, string args)
		{
			// Whitespace-only replies are dropped, such as a bare line ending left by the
			// controller's buffer flush.
			if (string.IsNullOrEmpty(args))return;
			args = args.Trim();
			if (string.IsNullOrEmpty(args))return;
			if (MessageReceived != null)
			{
				string str = string.Format("[{0}]: {1}\r\n", CtrlName, args);
				MessageReceived(this, str);
			}
		}
        /// <summary>
        /// 连接状态变化的响应函数,绑定在控制器的 ConnectionHandler 上
        /// </summary>
		private void OnConnected(object sender, bool args)
		{
			// Connection state is always recorded, even when the notice is suppressed.
			IsConnected = args;
			// During a forced connect the Disconnect/Connect pair would report both; these notices
			// are suppressed.
			if (m_isForceConnect) return;
			if (MessageReceived != null)
			{//message event
				string str = string.Format("[{0}]: {1}\r\n",
									CtrlName,
									(args) ?
										CtrlUtility.CtrlConstants.STR_CONNECT :
										CtrlUtility.CtrlConstants.STR_DISCONNECT);
				MessageReceived(this, str);
			}
		}
		#endregion
	}
}
