namespace CtrlUtility
{
	/// <summary>
	/// 控制器与设备端交换数据中的各种固定字符
	/// </summary>
	public class CtrlConstants
	{
		/// <summary>
		/// 控制器与设备端交换数据中--连接标识
		/// </summary>
		public static readonly string STR_CONNECT = "Connect";
		/// <summary>
		/// 控制器与设备端交换数据中--断开连接标识
		/// </summary>
		public static readonly string STR_DISCONNECT = "Disconnect";
		/// <summary>
		/// 控制器与设备端交换数据中--设备端反馈连接状态
		/// </summary>
		public static readonly string STR_CONNECT_STATE = "ConnectState";
		/// <summary>
		/// 控制器与设备端交换数据中--设备类型（播放器,采集器？）
		/// </summary>
		public static readonly string STR_CLIENT_TYPE = "ClientType";
		/// <summary>
		/// 控制器与设备端交换数据中--文件发送命令
		/// </summary>
		public static readonly string STR_SEND_FILE = "SendFile";

		/// <summary>
		/// Port numbers shared by controller and device; both ends must use the same values or
		/// messages will not reach each other.
		/// </summary>
		public static readonly int MSG_PORT = 5124;
		public static readonly int PIC_PORT = 5142;
		public static readonly int DIRECT_PORT = 7501;
	}
}
