/*
 * Wraps one TCP connection, either adopted from an accepted TcpClient or dialed by host and port,
 * and exchanges CRLF-terminated text lines and length-prefixed files through a
 * NetworkStreamHandler. Once connected, a background thread polls the stream every 20 ms, splits
 * each received chunk into lines and raises them through MessageReceived. A chunk that announces a
 * file with CtrlConstants.STR_SEND_FILE first has its trailing bytes and target name extracted,
 * and the file body is then read on that same thread. Connection state and role are announced to
 * the remote peer as "[name]: key = value" lines. Connect must succeed before Send or SendFile do
 * anything, and Dispose stops the thread before closing the socket.
 */
using System;
using System.Linq;
using System.Text;
using System.Threading;
using System.Net;
using System.Net.Sockets;
using CommandDeliver;
using CtrlUtility;

namespace TcpController
{
    /// <summary>
    /// TcpClient 物件包裝
    /// </summary>
    public class Client
    {
        #region Private data fields
        // TCP 用戶端連線
        TcpClient m_tcpClient;

        // Network Stream 處理程序
        NetworkStreamHandler m_nsHandler;

        // Thread 用來接收
        Thread m_threadReceive;
        /// <summary>
        /// Loop flag for the receive thread: BeginReceive sets it, EndReceive clears it, and the
        /// thread checks it once per 20 ms pass.
        /// </summary>
        bool m_isReceiving;

        // Client 角色
        ROLE_TYPE m_eClientType = ROLE_TYPE.UNKNOWN;
        #endregion

        #region Public Property 
        /// <summary>
        /// 連線狀態
        /// </summary>
        public bool IsConnected
        {
            get
            {
                // TcpClient.Connected reflects the last socket operation, so this can stay true
                // until a send or receive notices that the peer has gone.
                return (m_tcpClient != null && m_tcpClient.Connected);
            }
        }

        /// <summary>
        /// 遠端位址
        /// </summary>
        public string ClientIP
        {
            get
            {
                // RemoteEndPoint can throw once the socket is reset. The IP:port text it yields is
                // both the name in outgoing messages and the key Server uses to find this Client.
                try
                {
                    if (m_tcpClient != null && 
                        m_tcpClient.Client != null && m_tcpClient.Client.RemoteEndPoint != null)
                    {
                        return m_tcpClient.Client.RemoteEndPoint.ToString();
                    }
                }
                catch (SocketException e)
                {
                    // 連線已被重置時, 遠端位址無法再取得
                    PrintLog.Log("Exception = {0}", e.Message);
                }
                
                // Fallback when there is no socket or endpoint; it then also becomes the name in
                // outgoing messages.
                return "Unknown";
            }
        }

        /// <summary>
        /// Client 角色
        /// </summary>
        public ROLE_TYPE ClientType
        {
            get
            {
                return m_eClientType;
            }
            set
            {
                // Only a real change is forwarded, so setting the same role again sends nothing to
                // the peer.
                if (m_eClientType == value)
                    return;

                m_eClientType = value;
                // Announces the new role to the remote peer as a STR_CLIENT_TYPE line, named by
                // ClientIP.
                SendMessage(CtrlConstants.STR_CLIENT_TYPE, m_eClientType.ToString());
            }
        }
        #endregion 
        
        #region Public Controller 
        /// <summary>
        /// 使用已建立的連線
        /// </summary>
        /// <param name="client">連線 Client</param>
        public void Connect(TcpClient client)
        {
            // Takes the accepted TcpClient as is. A null or unconnected one is stored but gets no
            // handler or thread, so Send and SendFile then do nothing.
            m_tcpClient = client;
            if (m_tcpClient !=null && m_tcpClient.Connected)
            {
                // 建立 Stream Handler
                m_nsHandler = new NetworkStreamHandler();
                // The handler's buffer sizes follow the socket's own send and receive buffer
                // sizes, replacing its 1024 defaults.
                m_nsHandler.clientStream = m_tcpClient.GetStream();
                m_nsHandler.sizeSendBuffer = m_tcpClient.SendBufferSize;
                m_nsHandler.sizeReceiveBuffer = m_tcpClient.ReceiveBufferSize;

                // Starts the polling thread; BeginReceive first stops any earlier thread.
                BeginReceive();

                // 通知連線
                ChangeConnection(true);
            }
        }

        /// <summary>
        /// 連線 to 特定 IP
        /// </summary>
        /// <param name="strHostIP">Server IP</param>
        /// <param name="nPort">Port</param>
        public void Connect(string strHostIP, int nPort)
        {
            try
            {
                // A literal IP also resolves here. The first IPv4 entry wins, otherwise the first
                // address of any family is used, and an empty list throws into the catch below.
                var hostEntry = Dns.GetHostEntry(strHostIP);

                // get first IPv4 address
                IPAddress hostIP = hostEntry.AddressList[0];
                foreach (var ip in hostEntry.AddressList)
                {
                    if (AddressFamily.InterNetwork == ip.AddressFamily)
                    {
                        hostIP = ip;
                        break;
                    }
                }

                PrintLog.Log("HostIP = {0}", hostIP);

                IPEndPoint hostEndPoint = new IPEndPoint(hostIP, nPort);
                m_tcpClient = new TcpClient();

                // connect to host
                PrintLog.Log("Connecting to host...");
                // This is a blocking connect. A refused or unreachable host throws, and the
                // failure is reported through ShowMessage.
                m_tcpClient.Connect(hostEndPoint);

                if (m_tcpClient.Connected)
                {
                    // 建立 Stream Handler
                    m_nsHandler = new NetworkStreamHandler();
                    m_nsHandler.clientStream = m_tcpClient.GetStream();
                    m_nsHandler.sizeSendBuffer = m_tcpClient.SendBufferSize;
                    m_nsHandler.sizeReceiveBuffer = m_tcpClient.ReceiveBufferSize;

                    BeginReceive();

                    // 通知連線
                    ChangeConnection(true);
                }
            }
            catch (Exception e)
            {
                // Failures are reported locally through MessageReceived, one event per line of the
                // text, not written to the socket.
                ShowMessage("Exception = " + e.Message);
            }
        }

        /// <summary>
        /// Tears down in a fixed order. The disconnect notice is written while the stream still
        /// exists, then the receive thread is stopped (waiting up to 3 s), then the socket is
        /// closed. Server passes false, so a peer it drops gets no notice.
        /// </summary>
        public void Dispose(bool bNotify = true)
        {
            if (bNotify)
                ChangeConnection(false);

            EndReceive();
            
            if (m_tcpClient != null)
            {
                m_tcpClient.Close();
                m_tcpClient = null;
                m_nsHandler = null;
            }
        }
        #endregion 

        #region Private Event 
        /// <summary>
        /// 通知連線建立
        /// </summary>
        /// <param name="bConnected">連線狀態</param>
        private void ChangeConnection(bool bConnected)
        {
            // Both notices go to the remote peer: first the connect state, then, on connect, the
            // current role (UNKNOWN until ClientType is set).
            SendMessage(CtrlConstants.STR_CONNECT_STATE, bConnected ?
                CtrlConstants.STR_CONNECT : CtrlConstants.STR_DISCONNECT);
            if (bConnected)
            {
                SendMessage(CtrlConstants.STR_CLIENT_TYPE, ClientType.ToString());
            }
        }
        #endregion 

        #region Event Handler
        private void ShowMessage(string msg)
        {
            // Splits on CRLF and drops empty pieces, so "a\r\n\r\nb\r\n" raises two events, "a"
            // and "b", each with Environment.NewLine appended.
            var msgs = msg.Split(new string[] { "\r\n" },
                                    StringSplitOptions.RemoveEmptyEntries);
            if (msgs.Count() <= 0)
                return;

            foreach (var eachmsg in msgs)
            {
                SendMessage(eachmsg + Environment.NewLine);
            }
        }
        #endregion 

        #region Public Event Handler 
        /// <summary>
        /// Client 端的 Message 通知
        /// </summary>
        public event ReceiveMessageHandler MessageReceived;
        #endregion 

        #region Public function
        private void SendMessage(string msg)
        {
            // Logs the message and raises the event locally; nothing is written to the socket
            // here.
            PrintLog.Log("Message = {0}", msg.Trim());

            // UI 訊息
            if (MessageReceived != null)
                MessageReceived(this, msg);
        }
        private void SendMessage(string key, string value)
        {
            // Names the message with the remote endpoint text.
            SendMessage(ClientIP, key, value);
        }
        public void SendMessage(string name, string key, string value)
        {
            // Builds the protocol line: name "X", key "K" and value "V" give "[X]: K = V". Send
            // later appends the CRLF.
            string strMsg = string.Format("[{0}]: {1} = {2}", name, key, value);
            Send(strMsg);
        }

        #region Send
        /// <summary>
        /// 傳送訊息
        /// </summary>
        /// <param name="msg">訊息</param>
        public void Send(string msg)
        {
            // Silently drops the message when there is no handler, i.e. before a successful
            // Connect or after Dispose.
            PrintLog.Log("Message = {0}", msg.Trim());

            // 傳輸到 Server
            if (m_nsHandler != null)
            {
                m_nsHandler.Send(msg);
            }
        }
        /// <summary>
        /// 傳送訊息
        /// </summary>
        /// <param name="filename">檔名</param>
        public void SendFile(string filename)
        {
            if (m_nsHandler != null)
            {
                // Announces the file name as a STR_SEND_FILE line before the 8-byte length and the
                // raw bytes follow on the same stream. The 20 ms pause gives the text line a head
                // start.
                SendMessage(CtrlConstants.STR_SEND_FILE, filename);
                Thread.Sleep(20);   // 確保前面資料已經傳輸出去

                // 傳輸檔案
                m_nsHandler.BeginSendFile(filename);
            }
        }
        /// <summary>
        /// 傳送訊息
        /// </summary>
        /// <param name="ctrlname">控制器名稱</param>
        /// <param name="filename">檔名</param>
        public void SendFile(string ctrlname, string filename)
        {
            if (m_nsHandler != null)
            {
                // Same sequence as SendFile(filename), but the announcement is named by ctrlname
                // instead of ClientIP.
                SendMessage(ctrlname, CtrlConstants.STR_SEND_FILE, filename);
                Thread.Sleep(20);   // 確保前面資料已經傳輸出去

                // 傳輸檔案
                m_nsHandler.BeginSendFile(filename);
            }
        }

        /// <summary>
        /// 接收檔案路徑
        /// </summary>
        public string FileDirectory { get; set; }

        /// <summary>
        /// Derives a local path for an announced file. The text from STR_SEND_FILE through the end
        /// of ".jpg" is cut out, and the name starts after the later of the last backslash and the
        /// first '='. A value "C:\img\a.jpg" yields "a.jpg", and so does a bare "a.jpg" after the
        /// '='. Returns empty for empty input or a name that resolves outside FileDirectory.
        /// </summary>
        private string GetReceiveFileName(string msg)
        {
            string strFilename = string.Empty;

            // 接收檔案名稱
            try
            {
                if (string.IsNullOrEmpty(msg))
                    return string.Empty;

                // 目的路徑
                if (string.IsNullOrEmpty(FileDirectory))
                {
                    // Lazily defaults the target directory to the process's current directory and
                    // keeps it.
                    FileDirectory = System.IO.Directory.GetCurrentDirectory();
                }

                // 解析檔名
                int nIndex  = msg.IndexOf(CtrlConstants.STR_SEND_FILE);
                int nJPGEnd = msg.IndexOf(".jpg");
                msg = msg.Substring(nIndex, (nJPGEnd + 4) - nIndex);
                int nSeparator = Math.Max(msg.LastIndexOf('\\'), msg.IndexOf('='));   // 路徑或只有檔名
                string strName = System.IO.Path.GetFileName(msg.Substring(nSeparator + 1).Trim());

                // 資料回寫 (只寫入目的路徑之內)
                string strPath = System.IO.Path.Combine(FileDirectory, strName);
                // Both sides are made absolute and stripped of trailing separators. The check then
                // accepts only a file whose parent directory is exactly FileDirectory, compared
                // case-insensitively.
                string strBaseDir = System.IO.Path.GetFullPath(FileDirectory)
                    .TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar);
                string strFileDir = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(strPath));
                if (string.IsNullOrEmpty(strName) || strFileDir == null ||
                    !string.Equals(strFileDir.TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar),
                                   strBaseDir, StringComparison.OrdinalIgnoreCase))
                {
                    PrintLog.Log("FileName = {0}", strName);
                    return string.Empty;
                }

                strFilename = strPath;
                // An existing file with that name is replaced by the coming transfer.
                if (System.IO.File.Exists(strFilename))
                    System.IO.File.Delete(strFilename);
            }
            catch (Exception e)
            {
                // After a parse or IO failure this returns empty, or the full path if the failure
                // came after it was assigned.
                PrintLog.Log("Exception = {0}", e.Message);
            }
            
            PrintLog.Log("FileName = {0}", strFilename);
            return strFilename;
        }

        /// <summary>
        /// Returns the text that arrived in the same chunk after the announcement line, which is
        /// the start of the binary transfer, length prefix first. For "[X]: (STR_SEND_FILE) =
        /// a.jpg\r\nABCD" this gives "ABCD". If the announcement is the last line, the result is
        /// empty and the length is then read from the stream instead.
        /// </summary>
        private string GetReceiveOffset(string msg)
        {
            string strMoreData = string.Empty;
            int    nJPGEnd     = msg.IndexOf(".jpg");

            // 解析檔名
            byte[] arrayJPG    = System.Text.Encoding.ASCII.GetBytes(msg.Substring(0, (nJPGEnd + 4)) + Environment.NewLine);

            // 取得檔名後的剩餘資料
            byte[] array       = System.Text.Encoding.ASCII.GetBytes(msg);
            PrintLog.Log("Offset = {0}", System.Text.Encoding.ASCII.GetString(array));
            Array.Copy(array, arrayJPG.Length, array, 0, array.Length - arrayJPG.Length);
            Array.Resize(ref array, array.Length - arrayJPG.Length);
            PrintLog.Log("Offset(filename) = {0}", System.Text.Encoding.ASCII.GetString(arrayJPG));
            PrintLog.Log("Offset(extract) = {0}", System.Text.Encoding.ASCII.GetString(array));

            // 取得剩餘資料
            string[] args = msg.Split(new string[] { "\r\n" }, StringSplitOptions.None);
            // Only the first line containing STR_SEND_FILE counts. Every line after it, rejoined
            // with CRLF, is returned.
            for (var i = 0; i < args.Length; i++)
            {
                if (args[i].Contains(CtrlConstants.STR_SEND_FILE))
                {
                    if ((i + 1) >= args.Length)
                        break;

                    strMoreData = string.Join("\r\n", args.Skip(i + 1).ToArray<string>());
                    break;
                }
            }

            return strMoreData;
        }
        #endregion 

        #region Receive
        // Async begin 
        private void BeginReceive()
        {
            // Stops and waits for any earlier receive thread before starting a new one.
            EndReceive();

            // Receive
            m_isReceiving = true;
            // Each pass drains whatever is available, handles it and sleeps 20 ms. Text reading
            // and file reception share this thread, so no text is read while a file body is being
            // written.
            m_threadReceive = new Thread((o) =>
            {
                while (m_isReceiving)
                {
                    // 接收伺服器的回應 
                    string msg = m_nsHandler.Receive();
                    if (!string.IsNullOrEmpty(msg))
                    {
                        // Print message
                        PrintLog.Log("Message = {0}", msg);

                        // The length and body follow the announcement on the stream, and whatever
                        // part of them the text read already took must be handed to ReceiveFile as
                        // its offset.
                        if (msg.Contains(CtrlConstants.STR_SEND_FILE))
                        {
                            // 確保前面資料已經接受完成
                            Thread.Sleep(20);

                            // 剩餘資料 && 檔名
                            string strMoreData = GetReceiveOffset(msg);
                            string strFilename = GetReceiveFileName(msg);

                            // 接收檔案
                            m_nsHandler.ReceiveFile(strFilename, strMoreData);
                        }

                        // The whole chunk, including any file bytes it carried as text, is still
                        // raised line by line afterwards.
                        ShowMessage(msg);
                    }

                    Thread.Sleep(20);
                }
            });

            m_threadReceive.Start();
        }

        // Async end 
        private void EndReceive()
        {
            if (m_threadReceive != null)
            {
                m_isReceiving = false;
                // Waits up to 3 seconds for the loop to see the cleared flag; the thread reference
                // is dropped either way.
                m_threadReceive.Join(3000);
                m_threadReceive = null;
            }
        }
        #endregion // Receive
        #endregion 
    }
}
