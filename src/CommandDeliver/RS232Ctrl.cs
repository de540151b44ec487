/*
 * SerialPortEx opens a SerialPort, keeps the base stream's handle through reflection, and closes
 * that handle itself in Close. RS232Ctrl builds a SerialPortEx on Connect and starts only the send
 * thread. Incoming bytes arrive through the DataReceived event, and each arrival sets
 * m_eventCanSendData. As a result, each command waits for some input or a 3 s timeout before the
 * next one is written.
 */
using System;
using System.IO.Ports;
using System.Threading;
using System.Reflection;
using Microsoft.Win32.SafeHandles;

namespace CommandDeliver
{
	public class SerialPortEx : SerialPort
	{
		private SafeFileHandle safeHandle;

		public new void Open()
		{
			try
			{
				base.Open();
				if (this.IsOpen)
				{
					// Reads the stream's non-public "_handle" field. SuppressFinalize keeps the
					// stream's finalizer from running, so the handle is closed in Close below.
					this.safeHandle = (SafeFileHandle)this.BaseStream.GetType()
										.GetField("_handle", BindingFlags.Instance | BindingFlags.NonPublic)
										.GetValue(this.BaseStream);
					GC.SuppressFinalize(this.BaseStream);
				}
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
				// After a failed open, Close leaves IsOpen false, so RS232Ctrl.Connect starts no
				// thread and raises no event.
				this.Close();
			}
		}

		public new void Dispose()
		{
			this.Dispose(true);
			GC.SuppressFinalize(this);
		}

		public new void Close()
		{
			try
			{
				base.Close();	//关闭端口
				if (this.safeHandle != null && !this.safeHandle.IsClosed)
				{
					this.safeHandle.Close();
					this.safeHandle.Dispose();
					this.safeHandle = null;
				}
				// Close also disposes the port.
				this.Dispose();
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
			}
		}
	}

	public class RS232Ctrl : Controller
	{
		private SerialPortEx serialPort;

		#region Function
		public override void Connect(string name, int rate)
		{
			if (string.IsNullOrEmpty(name))return;

			try
			{
				// Releases any earlier port and send thread before a reconnect.
				Disconnect();
				serialPort = new SerialPortEx();
				serialPort.PortName = name;
				serialPort.BaudRate = rate;
				serialPort.ErrorReceived += ErrorReceivedHandler;
				serialPort.DataReceived += DataReceivedHandler;
				serialPort.Open();

				if (serialPort.IsOpen)
				{
					m_isSending = true; 
					m_threadSend = new Thread(Send);
					m_threadSend.Start();

					// The first queued command can go out without waiting for input.
					m_eventCanSendData.Set();
					ShowMessage("\r\nWelcome to RS232.\r\n");
					ChangeConnection(true);
				}
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
				Disconnect();
			}
		}

		private void ErrorReceivedHandler(object sender, SerialErrorReceivedEventArgs e)
		{
			PrintLog.Log("[CommandDeliver] Error = {0}", e.EventType);
		}

		public override void Disconnect()
		{
			// The send thread is stopped before the port closes, so its loop is not left writing
			// to a closed port.
			Release();
			if (serialPort != null)
			{
				try
				{
					serialPort.Close();
				}
				catch (Exception ex)
				{
					PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
				}
				finally
				{
					serialPort.DataReceived -= DataReceivedHandler;
					serialPort.ErrorReceived -= ErrorReceivedHandler;
					serialPort.Dispose();
					serialPort = null;
					GC.Collect();
					// The disconnect event is raised only when a port existed.
					ChangeConnection(false);
				}
			}
		}

		protected override void Receive()
		{
			// Connect never calls Initialize, so no receive thread runs this; input comes through
			// DataReceivedHandler.
			throw new NotSupportedException();
		}
		private void DataReceivedHandler(object sender, SerialDataReceivedEventArgs e)
		{
			SerialPort port = (SerialPort)(sender);
			if (port == null || !port.IsOpen) return;
			try
			{
				// Appends whatever is buffered; ShowMessage raises the event only once a complete
				// line or EOT has arrived.
				m_strReceivedMessage += port.ReadExisting();
				ShowMessage();
				m_eventCanSendData.Set();
			}
			catch (Exception ex)
			{
				PrintLog.Log("[CommandDeliver] Exception = {0}", ex.Message);
			}
		}

		protected override void Send()
		{
			try
			{
				while (m_isSending)
				{
					// Waits up to 3 s for input. On timeout it may requeue the last command, then
					// continues either way.
					if (!m_eventCanSendData.WaitOne(3 * 1000))
					{
						PrintLog.Log("[CommandDeliver] Wait receive timeout.");
						Retry();
					}
					Thread.Sleep(1);
					string cmd = PopCommand();
					// Checked again because Release may have cleared the flag during the wait.
					if (m_isSending)
					{
						if (!string.IsNullOrEmpty(cmd))
						{
							m_strBackupCommand = cmd;
							serialPort.Write(cmd + Environment.NewLine);
						}
						else
						{
							// With nothing to send, the event is set again, so the next pass skips
							// the 3 s wait and the queue is polled about every 21 ms.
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
	}
}
