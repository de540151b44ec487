/*
 * Listens on one port of the host's first IPv4 address, wraps each accepted connection in a
 * Client, and turns the lines those Clients report into connection, role or plain-message events.
 * A Client is created and subscribed on accept, but joins m_listClients only when a received line
 * reports STR_CONNECT_STATE as STR_CONNECT. A STR_DISCONNECT line, or Dispose, closes it and
 * removes it again. Adds, lookups, removals and broadcasts lock the list, because accept callbacks
 * and each Client's receive thread raise events concurrently. Broadcasts reach only listed,
 * connected Clients, optionally filtered by role.
 */
using CommandDeliver;
using CtrlUtility;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Linq;

namespace TcpController
{
    /// <summary>
    /// The class of implementing `TcpListener` class.
    /// </summary>
    public class Server
    {
        #region Private data fields
        /// <summary>
        /// Created by StartListen and cleared by Dispose; ServerIP reads its bound endpoint.
        /// </summary>
        TcpListener m_tcpListener;

        /// <summary>
        /// Clients management
        /// </summary>
        List<Client> m_listClients = new List<Client>();
        /// <summary>
        /// Receive directory handed to each new Client and pushed to listed ones when it changes.
        /// </summary>
        string m_strFileDirectory = System.IO.Directory.GetCurrentDirectory();
        #endregion 

        /// <summary>
        /// 監聽時使用的IP位址
        /// </summary>
        public string ServerIP
        {
            get
            {
                if (m_tcpListener == null)
                    return string.Empty;

                // The bound address and port as text, for example with the default port the text
                // ends in ":5124".
                return m_tcpListener.LocalEndpoint.ToString();
            }
        }

        /// <summary>
        /// 是否正在監聽
        /// </summary>
        public bool IsListening { get; private set; }

        /// <summary>
        /// Client Counts
        /// </summary>
        public int ClientCounts
        {
            // Counts only Clients that have announced a connection, not every accepted socket.
            get { return m_listClients.Count; }
        }

        public string FileDirectory
        {
            get
            {
                return m_strFileDirectory;
            }
            set
            {
                m_strFileDirectory = value;
                // Only Clients already in the list are updated; AcceptCallback copies the value
                // into new ones.
                lock (m_listClients)
                {
                    foreach (var client in m_listClients)
                    {
                        client.FileDirectory = value;
                    }
                }
            }
        }

        #region Event Handler 
        /// <summary>
        /// Client 的 Message 通知 (來自 Client)
        /// </summary>
        /// <param name="sender">Client</param>
        /// <param name="msg">Message</param>
        private void ClientReceiveHandler(object sender, string msg)
        {
            // The sender is a Client, because this handler is attached only in AcceptCallback.
            Client locClient = (Client)sender;
            if (locClient == null)
                return;
            
            // 傳送到 Plugin
            var msgs = msg.Split(new string[] { "\r\n" },
                                    StringSplitOptions.RemoveEmptyEntries);
            // Splits again because one event may carry several lines. Each line goes on with
            // Environment.NewLine appended, which the Trim calls in HandleMessage remove.
            if (msgs.Count() <= 0)
                return;

            foreach (var eachmsg in msgs)
            {
                HandleMessage(locClient, eachmsg + Environment.NewLine);
            }
        }

        /// <summary>
        /// Routes one line. A connection-state or role line is parsed for the text after its last
        /// '=', so a line ending in "= " followed by STR_DISCONNECT removes that Client. Any other
        /// line is forwarded unchanged to ServerReceiveHandler with the Client as sender.
        /// </summary>
        private void HandleMessage(Client child, string msg)
        {
            // 連線狀態
            if (msg.Contains(CtrlConstants.STR_CONNECT_STATE))
            {
                int eq = msg.LastIndexOf('=');
                msg = msg.Substring(eq + 1).Trim();

                // Connect
                if (msg.Equals(CtrlConstants.STR_CONNECT))
                {
                    ClientConnect(child);
                }
                // Disconnect
                else if (msg.Equals(CtrlConstants.STR_DISCONNECT))
                {
                    ClientDisconnect(child);
                }
            }
            // 角色狀態
            else if (msg.Contains(CtrlConstants.STR_CLIENT_TYPE))
            {
                int eq = msg.LastIndexOf('=');
                msg = msg.Substring(eq + 1).Trim();

                ROLE_TYPE eType = ROLE_TYPE.UNKNOWN;
                // A role name that does not parse is ignored, and the Client keeps its current
                // role.
                if (EnumHelper.EnumTryParse(msg, out eType))
                {
                    SetClientType(child, eType);
                }
            }
            // 一般指令傳遞
            else
            {
                PostMessage(child, msg);
            }
        }

        /// <summary>
        /// Server 端的 Message 通知
        /// </summary>
        public event ReceiveMessageHandler ServerReceiveHandler;
        /// <summary>
        /// Raised both for Client lines and for this Server's own exception texts; the latter
        /// arrive with the Server as sender.
        /// </summary>
        private void PostMessage(object sender, string msg)
        {
            PrintLog.Log("Message = {0}", msg.Trim());

            // 傳遞出去
            if (ServerReceiveHandler != null)
                ServerReceiveHandler(sender, msg);
        }

        /// <summary>
        /// Server 端的 Connect 通知 (Connect / Disconect)
        /// </summary>
        public event ConnectStateHandler ServerConnectHandler;
        /// <summary>
        /// The bool is the listening state from ChangeListenState, or true or false when a Client
        /// joins or leaves. Listeners cannot tell which from the arguments.
        /// </summary>
        private void PostConnection(bool bConnected)
        {
            PrintLog.Log("Connected = {0}", bConnected);

            // 通知連線
            if (ServerConnectHandler != null)
                ServerConnectHandler(this, bConnected);
        }

        /// <summary>
        /// 改變監聽狀態
        /// </summary>
        /// <param name="bListening">連線狀態</param>
        private void ChangeListenState(bool bListening)
        {
            IsListening = bListening;
            PostConnection(bListening);
        }
        #endregion // Event handler 

        #region Public function
        /// <summary>
        /// Starting Listening
        /// </summary>
        /// <param name="nPort">Port Number</param>
        public void StartListen(int nPort = 5124)
        {
            try
            {
                // Binds to the first IPv4 address of this host's name, or to its first address if
                // there is no IPv4 one, rather than to all interfaces.
                string hostName = Dns.GetHostName();
                PrintLog.Log("HostName = {0}", hostName);

                var hostEntry = Dns.GetHostEntry(hostName);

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

                // create IP End Point object
                PrintLog.Log("HostIP = {0}", hostIP);
                IPEndPoint ipEndPoint = new IPEndPoint(hostIP, nPort);

                // set net
                m_tcpListener = new TcpListener(ipEndPoint);
                m_tcpListener.Start();

                // One accept is outstanding at a time, and each AcceptCallback queues the next.
                m_tcpListener.BeginAcceptTcpClient(AcceptCallback, null);
                ChangeListenState(true);

                PrintLog.Log("Waiting for client to connect...");
            }
            catch (Exception e)
            {
                // Failures such as a port already in use are reported as a message event.
                // IsListening and ServerConnectHandler are not touched then.
                PostMessage(this, e.Message);
            }
        }

        /// <summary>
        /// Accpet client TCP connection
        /// </summary>
        /// <param name="iar">IAsyncResult object</param>
        private void AcceptCallback(IAsyncResult iar)
        {
            // The next accept is queued before EndAcceptTcpClient, so a failure on this connection
            // does not stop listening.
            try
            {
                // keep accepting, even when this connection fails
                m_tcpListener.BeginAcceptTcpClient(AcceptCallback, null);

                TcpClient tcpClient = m_tcpListener.EndAcceptTcpClient(iar);
                if (tcpClient.Connected)
                {
                    // 增加 Client manager
                    var client = new Client();
                    // The directory and subscription are set before Connect, because Connect
                    // already starts the receive thread, which may raise events at once.
                    client.FileDirectory = FileDirectory;
                    client.MessageReceived += ClientReceiveHandler;
                    client.Connect(tcpClient);
                }
            }
            catch (Exception e)
            {
                PostMessage(this, e.Message);
            }
        }

        private void ClientConnect(Client child)
        {
            lock (m_listClients)
            {
                m_listClients.Add(child);
            }

            PostConnection(true);
        }

        private void ClientDisconnect(Client child)
        {
            Client client;
            lock (m_listClients)
            {
                // Lookup is by remote endpoint text, compared case-insensitively, so the listed
                // entry with the same IP:port is the one closed.
                client = m_listClients.Find
                    (item => item.ClientIP.Equals(child.ClientIP, StringComparison.OrdinalIgnoreCase));
            }
            if (client == null)
                return;

            // 關閉連線
            client.Dispose(false);
            // Unsubscribed after disposal; Dispose(false) sends no disconnect notice back to the
            // peer.
            client.MessageReceived -= ClientReceiveHandler;

            // 刪除資訊
            lock (m_listClients)
            {
                m_listClients.Remove(client);
            }

            // Listeners receive false for a departing Client, the same value a stopped listener
            // gives.
            PostConnection(false);
        }

        private void SetClientType(Client child, ROLE_TYPE type)
        {
            Client client;
            lock (m_listClients)
            {
                client = m_listClients.Find
                    (item => item.ClientIP.Equals(child.ClientIP, StringComparison.OrdinalIgnoreCase));
            }
            if (client == null)
                return;

            PrintLog.Log("ClientType = {0}", type.ToString());

            // 設置角色狀態
            client.ClientType = type;
        }

        /// <summary>
        /// Stopping Listening
        /// </summary>
        public void Dispose()
        {
            try
            {
                // Walks backwards because ClientDisconnect removes each entry from the list during
                // the loop.
                for (int i = ClientCounts - 1; i >= 0; i--)
                {
                    var locClient = m_listClients[i];
                    ClientDisconnect(locClient);
                }
            }
            catch (Exception e)
            {
                PrintLog.Log("Exception = {0}", e.Message);
            }

            if (m_tcpListener != null)
            {
                m_tcpListener.Stop();
                m_tcpListener = null;
            }
            // Listeners receive false here even if StartListen never succeeded.
            ChangeListenState(false);
        }
        #endregion

        public void SendMessage(string msg)
        {
            lock (m_listClients)
            {
                foreach (var client in m_listClients)
                {
                    if (client.IsConnected)
                    {
                        // The text goes out as given, without the "[name]: key = value" framing;
                        // Send only appends CRLF.
                        client.Send(msg);
                    }
                }
            }
        }
        /// <summary>
        /// A Client matches by its current ClientType, which a received STR_CLIENT_TYPE line sets.
        /// A Client that never sent one is still UNKNOWN and matches only when type is UNKNOWN.
        /// </summary>
        public void SendMessage(ROLE_TYPE type, string msg)
        {
            lock (m_listClients)
            {
                foreach (var client in m_listClients)
                {
                    if (client.IsConnected && type == client.ClientType)
                    {
                        client.Send(msg);
                    }
                }
            }
        }
        /// <summary>
        /// Each Client sends its announcement and the whole file in turn while the list is locked,
        /// so the broadcast lasts as long as all the transfers together.
        /// </summary>
        public void SendFile(string path)
        {
            lock (m_listClients)
            {
                foreach (var client in m_listClients)
                {
                    if (client.IsConnected)
                    {
                        client.SendFile(path);
                    }
                }
            }
        }
        public void SendFile(ROLE_TYPE type, string path)
        {
            lock (m_listClients)
            {
                foreach (var client in m_listClients)
                {
                    if (client.IsConnected && type == client.ClientType)
                    {
                        client.SendFile(path);
                    }
                }
            }
        }
    }
}
