/*
 * Moves text and files over one NetworkStream, which the owner assigns to clientStream before any
 * call. Text goes out as ASCII with CRLF appended. Incoming text is whatever bytes are available
 * now, decoded with UdpCtrl.ANSI_CODEPAGE so that file bytes caught in a text read can be turned
 * back into bytes. A file travels as the 8 bytes of BitConverter.GetBytes(long) followed by its
 * content. The receive loops ask for no more than the bytes still owed to the file, so the text
 * that follows stays on the stream. The transfer bodies log exceptions and do not rethrow them.
 */
using System;
using System.IO;
using System.Net.Sockets;
using CtrlUtility;
using CommandDeliver;

namespace TcpController
{
    /// <summary>
    /// NetworkStream 處理程序
    /// </summary>
    public class NetworkStreamHandler
    {
        #region Data fields 
        /// <summary>
        /// 每次接收訊息的緩衝區大小 
        /// </summary>
        public int sizeReceiveBuffer = 1024;

        /// <summary>
        /// 每次傳送訊息的緩衝區大小 
        /// </summary>
        public int sizeSendBuffer = 1024;

        /// <summary>
        /// 網路資料流 
        /// </summary>
        public NetworkStream clientStream;
        #endregion 

        #region Public
        /// <summary>
        /// 傳送訊息
        /// </summary>
        /// <param name="msg">訊息</param>
        public void Send(string msg)
        {
            try
            {
                // 只有當資料可以寫入時寫入
                if (clientStream.CanWrite)
                {
                    // 使用NetworkStream物件的Write方法，將資料寫入伺服器端
                    // 在Write方法中須提供一個buffer參數，來指定要寫入的資料內容
                    // 以及指定位移值與欲寫入的資料長度參數
                    Byte[] byteMsg = System.Text.Encoding.ASCII.GetBytes(msg + "\r\n");
                    // Characters outside ASCII are encoded as '?'. Write blocks until the bytes
                    // are handed to the socket, and a failure is only logged.
                    clientStream.Write(byteMsg, 0, byteMsg.Length);
                }
            }
            catch (Exception e)
            {
                PrintLog.Log("Exception = {0}", e.Message);
            }
        }

        /// <summary>
        /// Synchronous receive, used when nothing of the file came with the announcement. Reads the
        /// 8-byte length, decodes its first four bytes as an Int32, then copies that many bytes
        /// into a newly created file.
        /// </summary>
        public void ReceiveFile(string filename)
        {
            try
            {
                // 取得檔案長度
                byte[] byteSendLen = new byte[8];
                clientStream.Read(byteSendLen, 0, byteSendLen.Length);
                int nFileLen = BitConverter.ToInt32(byteSendLen, 0);
                PrintLog.Log("FileName = {0}", filename);
                PrintLog.Log("FileLength = {0}", nFileLen);

                // 檔案傳輸
                int nTotalLen = 0;
                byte[] buffer = new byte[this.sizeReceiveBuffer];
                int nRecvLen = 0;
                using (FileStream fileIO = File.Create(filename))
                {                    
                    // Each read is capped at what the file still needs. With a 1024-byte buffer
                    // and 2500 bytes owed, the reads ask for 1024, 1024, then 452.
                    while (nTotalLen < nFileLen)
                    {
                        // Receive 端資料 (只讀到檔案結尾, 之後的訊息留給 Receive)
                        nRecvLen = this.clientStream.Read(buffer, 0, Math.Min(buffer.Length, nFileLen - nTotalLen));
                        // Read returns 0 when the peer closes, which ends the copy early.
                        if (nRecvLen <= 0)
                            break;
                        fileIO.Write(buffer, 0, nRecvLen);
                        nTotalLen += nRecvLen;
                    }
                } // Streaming 結束釋放資源
            }
            catch (Exception e)
            {
                PrintLog.Log("Exception = {0}", e.Message);
            }
        }

        /// <summary>
        /// Returns everything readable right now without waiting for more; empty means nothing was
        /// pending or the read failed. One result can hold several messages, or a message plus file
        /// bytes.
        /// </summary>
        public string Receive()
        {
            string msg = string.Empty;

            try
            {
                if (this.clientStream.CanRead)
                {
                    // 1 次讀取 `sizeReceiveBuffer` size
                    while (this.clientStream.DataAvailable)
                    {
                        // Each pass allocates a fresh sizeReceiveBuffer array and appends only the
                        // recvLen bytes actually read.
                        byte[] locMsg = new byte[sizeReceiveBuffer];
                        int    recvLen = this.clientStream.Read(locMsg, 0, sizeReceiveBuffer);
                        // 每個 byte 對應同值字元, 檔案資料可原樣取回
                        msg += System.Text.Encoding.GetEncoding(UdpCtrl.ANSI_CODEPAGE).GetString(locMsg, 0, recvLen);
                    }
                }
            }
            catch (Exception e)
            {
                PrintLog.Log("Exception = {0}", e.Message);
            }

            return msg;
        }

        /// <summary>
        /// Chooses the path by what the text read already took. Nothing means the length is still
        /// on the stream; otherwise those bytes are replayed first.
        /// </summary>
        public void ReceiveFile(string filename, string offset)
        {
            if (string.IsNullOrEmpty(offset))
            {
                ReceiveFile(filename);
            }
            else
            {
                BeginReceiveFile(filename, offset);
            }
        }

        /// <summary>
        /// 接受資料 (採用 Offset), 其餘資料同步接收完才返回
        /// </summary>
        /// <param name="filename">filename</param>
        /// <param name="offset">Offset</param>
        public void BeginReceiveFile(string filename, string offset)
        {
            // Turns the leftover text back into bytes with the code page Receive used. The first
            // bytes, up to 8, are the length prefix. A 5-byte offset fills length[0..4], and the
            // other 3 bytes come from the stream. A 12-byte offset gives the full length plus 4
            // content bytes kept in locBuf.
            byte[] locBuf = System.Text.Encoding.GetEncoding(UdpCtrl.ANSI_CODEPAGE).GetBytes(offset);
            byte[] length = new byte[8];
            int nLenInOffset = Math.Min(locBuf.Length, length.Length);
            Array.Copy(locBuf, length, nLenInOffset);
            Array.Copy(locBuf, nLenInOffset, locBuf, 0, locBuf.Length - nLenInOffset);
            Array.Resize(ref locBuf, locBuf.Length - nLenInOffset);
            // Offset 不足 8 bytes 時, 檔案長度其餘部分由資料流接收
            if (nLenInOffset < length.Length)
                this.clientStream.Read(length, nLenInOffset, length.Length - nLenInOffset);

            // ReceiveFile writes byteOffset into the file before reading the rest, and runs
            // synchronously on the caller's thread.
            var fileInfo = new FileTransInfo()
            {
                strFileName = filename,
                byteFileLen = length,
                byteOffset  = locBuf,
            };

            // 與訊息接收同一執行緒, 接收其餘檔案資料
            ReceiveFile(fileInfo);
        }
        /// <summary>
        /// Async 接受資料
        /// </summary>
        /// <param name="filename">filename</param>
        public void BeginReceiveFile(string filename)
        {
            // Asynchronous variant: BeginRead fetches the 8-byte length, and the body is received
            // from ReceiveFileCallback once that read completes.
            byte[] length = new byte[8];
            var fileInfo = new FileTransInfo()
            {
                strFileName = filename,
                byteFileLen = length,
            };

            // Step1. 先接收檔案長度 
            this.clientStream.BeginRead(length, 0, length.Length, ReceiveFileCallback, fileInfo);
        }
        public void ReceiveFileCallback(IAsyncResult iar)
        {
            // Step2. 再接收 JPG
            int nReadLen = 0;
            try
            {
                // An EndRead failure leaves nReadLen at 0, which abandons the transfer without
                // creating a file.
                nReadLen = this.clientStream.EndRead(iar);
            }
            catch (Exception e)
            {
                PrintLog.Log("Exception = {0}", e.Message);
            }
            if (nReadLen > 0)
            {
                FileTransInfo fileInfo = (FileTransInfo)iar.AsyncState;
                // byteBuffer is null on the path from BeginReceiveFile, so the resize is skipped
                // there.
                if (fileInfo.byteBuffer != null)
                    Array.Resize(ref fileInfo.byteBuffer, nReadLen);
                ReceiveFile(fileInfo);
            }
        }
        /// <summary>
        /// Writes the pre-received bytes (byteOffset, then byteBuffer) first and counts them, then
        /// reads only the rest. For example, a length of 3000 with a 200-byte offset reads 2800
        /// more.
        /// </summary>
        public void ReceiveFile(FileTransInfo info)
        {
            try
            {
                string filename = info.strFileName;

                // 取得檔案長度
                int nFileLen = BitConverter.ToInt32(info.byteFileLen, 0);
                PrintLog.Log("FileName = {0}", filename);
                PrintLog.Log("FileLength = {0}", nFileLen);

                // 檔案傳輸
                long nTotalLen = 0;
                byte[] buffer = new byte[this.sizeReceiveBuffer];
                int nRecvLen = 0;
                using (FileStream fileIO = File.Create(filename))
                {
                    if (info.byteOffset != null)
                    {
                        fileIO.Write(info.byteOffset, 0, info.byteOffset.Length);
                        nTotalLen = nTotalLen + info.byteOffset.Length;
                        PrintLog.Log("fileIO.Write Offset.");
                    }

                    if (info.byteBuffer != null)
                    {
                        fileIO.Write(info.byteBuffer, 0, info.byteBuffer.Length);
                        nTotalLen = nTotalLen + info.byteBuffer.Length;
                        PrintLog.Log("fileIO.Write Buffer.");
                    }

                    while (nTotalLen < nFileLen)
                    {
                        // Receive 端資料 (只讀到檔案結尾, 之後的訊息留給 Receive)
                        nRecvLen = this.clientStream.Read(buffer, 0, (int)Math.Min(buffer.Length, nFileLen - nTotalLen));
                        if (nRecvLen <= 0)
                            break;
                        fileIO.Write(buffer, 0, nRecvLen);
                        nTotalLen += nRecvLen;
                    }
                } // Streaming 結束釋放資源
            }
            catch (Exception e)
            {
                PrintLog.Log("Exception = {0}", e.Message);
            }
        }

        /// <summary>
        /// 檔案傳輸, 傳送完成才返回, 之後的訊息不會插入檔案資料中
        /// </summary>
        /// <param name="filename">檔案路徑名稱</param>
        public void BeginSendFile(string filename)
        {
            // 檔案長度
            FileInfo ctrlFile = new FileInfo(filename);
            // A long becomes 8 bytes in machine byte order, matching the 8-byte field the
            // receivers read.
            byte[] byteSendLen = BitConverter.GetBytes(ctrlFile.Length);
            for (int i = 0; i < byteSendLen.Length; i++)
            {
                PrintLog.Log("FileLength[{0}] = {1}", i, byteSendLen[i]);
            }

            // No callback is given; the IAsyncResult goes straight to SendFileCallback, whose
            // EndWrite waits for the length to be written. The whole file is therefore sent before
            // this method returns.
            var fileInfo = new FileTransInfo()
            {
                strFileName = filename,
                byteFileLen = byteSendLen,
            };

            // Step1. 先傳送檔案長度
            SendFileCallback(this.clientStream.BeginWrite(byteSendLen, 0, byteSendLen.Length, null, fileInfo));
        }

        private void SendFileCallback(IAsyncResult iar)
        {
            // Step2. 再傳送實際檔案
            try
            {
                clientStream.EndWrite(iar);
            }
            catch (Exception e)
            {
                PrintLog.Log("Exception = {0}", e.Message);
                // If the length could not be written, the body is not sent.
                return;
            }
            FileTransInfo fileInfo = (FileTransInfo)iar.AsyncState;
            SendFile(fileInfo);
        }
        /// <summary>
        /// Streams the file in sizeSendBuffer chunks until the file Read returns 0.
        /// </summary>
        private void SendFile(FileTransInfo info)
        {
            try
            {
                string filename = info.strFileName;

                // 資料檔案
                using (FileStream fileIO = File.OpenRead(filename))
                {
                    PrintLog.Log("FileName = {0}", filename);
                    PrintLog.Log("FileLength = {0}", fileIO.Length);
                    byte[] buffer = new byte[this.sizeSendBuffer];
                    int nSendLen = 0;
                    while ((nSendLen = fileIO.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Write (Binary file stream)
                        this.clientStream.Write(buffer, 0, nSendLen);
                    }
                } // Streaming 結束釋放資源
            }
            catch (Exception e)
            {
                PrintLog.Log("Exception = {0}", e.Message);
            }
        }
        #endregion 

        /// <summary>
        /// Carries one transfer between its steps: the path, the 8 length bytes, and bytes already
        /// received as text (byteOffset) or by an earlier read (byteBuffer). Either of the last two
        /// may be null.
        /// </summary>
        public struct FileTransInfo
        {
            public string strFileName;
            public byte[] byteFileLen;
            public byte[] byteOffset;
            public byte[] byteBuffer;
        }

    }
}
