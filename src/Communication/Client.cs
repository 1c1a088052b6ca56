/*
 * Keeps a TcpClient connected to IpAddress:PortNo from a background thread and exchanges messages
 * framed as a 4-byte BitConverter length followed by the body. DoWork loops forever: when not
 * connected it calls Connect, retrying every Timeout milliseconds with a fresh TcpClient; when
 * connected it reads one header and readBody delivers the body through DataReceived. Send writes
 * frames from the caller's thread on the same client. Each failure goes through processDisconnect,
 * which clears the flag, raises Disconnected and closes the client, sending the loop back to
 * reconnecting.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;

namespace Calmefen.Common.Communication
{
	public class Client : ITcpConnector
	{
		/// <summary>
		/// Connected, DataReceived and Disconnected handlers are wrapped so any exception they
		/// throw is swallowed; LogEvent handlers are called without a guard.
		/// </summary>
		public event DataReceivedHandler DataReceived;
		public event ConnectionChangedHandler Connected;
		public event ConnectionChangedHandler Disconnected;
		public event LogEventHandler LogEvent;

		public string IpAddress { get; set; }
		public int PortNo { get; set; }
		public int Timeout { get; set; }
		public int MaxDataLength { get; set; }
		public int MaxConnection { get; set; }
		public bool IsConnected	{ get { return _IsConnected; } }

		private TcpClient _TcpClient;
		private Thread _Thread;
		private bool _IsConnected;

		public Client()
		{
			Timeout = 5000;
			// 524288000 bytes is 500 × 1024 × 1024; readBody drops the connection when a header
			// announces more.
			MaxDataLength = 524288000; // 500M
			_IsConnected = false;
		}

		#region [public functions.]


		public void Open()
		{
			Open(IpAddress, PortNo);
		}

		public void Open(string ipAddress, int portNo)
		{
			if (_Thread != null) _Thread.Abort();
			if (_TcpClient != null) _TcpClient.Close();

			_IsConnected = false;
			IpAddress = ipAddress;
			PortNo = portNo;
			_TcpClient = new TcpClient();
			_Thread = new Thread(new ThreadStart(DoWork));
			_Thread.IsBackground = true;
			_Thread.Start();

			raiseLogEvent(String.Format("Try Connect..., {0}:{1}", ipAddress, portNo));
		}

		public void Close()
		{
			if (_Thread != null) _Thread.Abort();
			if (_TcpClient != null) _TcpClient.Close();
			processDisconnect();

			_Thread = null;
			_TcpClient = null;
			_IsConnected = false;

			raiseLogEvent("Closed");
		}

		public bool Send(byte[] data)
		{
			return _Send(data, data.Length);
		}

		public bool Send(string destAddress, byte[] data)
		{
			return _Send(data, data.Length);
		}

		/// <summary>
		/// Returns false without writing when there is no connected client. The length goes first
		/// in the BitConverter byte order DoWork decodes, so 10 data bytes are sent as 0A 00 00 00
		/// and then the data on a little-endian host. A failed or timed-out write logs, disconnects
		/// and returns false.
		/// </summary>
		private bool _Send(byte[] data, int length)
		{
			bool ret = false;

			if (_TcpClient != null && _TcpClient.Connected)
			{
				try
				{
					var stream = _TcpClient.GetStream();
					stream.WriteTimeout = Timeout;
					stream.Write(BitConverter.GetBytes(length), 0, 4);
					stream.Write(data, 0, length);
					ret = true;
				}
				catch (Exception ex)
				{
					raiseLogEvent("ERROR: " + ex.Message);
					processDisconnect();
				}
			}
			return ret;
		}
		#endregion

		private void DoWork()
		{
			byte[] header = new byte[10];

			while (true)
			{
				if (!IsConnected)
				{
					try
					{
						_TcpClient.Connect(IpAddress, PortNo);
						_IsConnected = true;

						try
						{
							if (Connected != null)
								Connected(_TcpClient.Client.RemoteEndPoint.ToString());
						}
						catch
						{ }

						continue;

					}
					catch (Exception)
					{
						// Also reached when _TcpClient was closed by processDisconnect; after
						// waiting Timeout ms a new TcpClient replaces it, since a closed client
						// cannot connect again.
						processDisconnect();

						Thread.Sleep(Timeout);
						_TcpClient = new TcpClient();

						continue;
					}
				}

				try
				{
					var stream = _TcpClient.GetStream();
					// Waiting for the next header never times out; only the body read in readBody
					// is bounded by Timeout.
					stream.ReadTimeout = -1;

					int len = stream.Read(header, 0, 4)	;
					// A header split across segments is completed by further reads; a read of 0
					// bytes is a lost connection.
					int tmpLen;
					while (len > 0 && len < 4 && (tmpLen = stream.Read(header, len, 4 - len)) > 0)
						len += tmpLen;
					if (!_TcpClient.Connected || len < 4)
					{
						processDisconnect();
						continue;
					}
					if (len > 4) raiseLogEvent("ERROR: This received data is over header length limit. Len=" + len);

					int length = BitConverter.ToInt32(header, 0);
					readBody(_TcpClient, length);
				}
				catch (ThreadAbortException)
				{
				}
				catch (Exception ex)
				{
					raiseLogEvent("ERROR: " + ex.Message);
					processDisconnect();
				}
				Thread.Sleep(1);
			}
		}

		/// <summary>
		/// Reads exactly length bytes into a buffer that starts at min(length, 8192) and doubles,
		/// capped at length, each time it fills, so DataReceived gets an array of exactly length
		/// bytes; for 20000 it grows 8192, 16384, 20000. A length of 0 raises DataReceived with an
		/// empty array. The whole body must arrive within Timeout ms of the start, or the
		/// connection is dropped.
		/// </summary>
		private void readBody(TcpClient client, int length)
		{
			try
			{
				if (length < 0)
				{
					raiseLogEvent(String.Format("ERROR: This received data has invalid length. Len={0}", length));
					processDisconnect();
					return;
				}

				if (length > MaxDataLength)
				{
					raiseLogEvent(String.Format("ERROR: This received data is over length limit. Len={0}", length));
					// Its body is not read, so the connection is dropped as for a negative length.
					processDisconnect();
					return;
				}

				int totalLen = 0;
				var buffer = new byte[Math.Min(length, 8192)];
				var stream = client.GetStream();
				stream.ReadTimeout = Timeout;

				int tickCount = Environment.TickCount;
				while (length > totalLen)
				{
					if (Environment.TickCount - tickCount > Timeout)
					{
						raiseLogEvent("ERROR: Receive timeout occurred");
						processDisconnect();
						return;
					}

					if (totalLen == buffer.Length)
					{
						Array.Resize(ref buffer, (int)Math.Min((long)length, (long)buffer.Length * 2));
					}

					int tmpLen = stream.Read(buffer, totalLen, buffer.Length - totalLen);

					// Zero bytes from Read means the peer closed the connection.
					if (!client.Connected || tmpLen < 1)
					{
						processDisconnect();
						return;
					}

					totalLen += tmpLen;
				}

				try
				{
					if (DataReceived != null)
						DataReceived(client.Client.RemoteEndPoint.ToString(), buffer);
				}
				catch
				{ }
			}
			catch (ObjectDisposedException)
			{ }
			catch (InvalidOperationException)
			{ }
			catch (Exception ex)
			{
				raiseLogEvent("ERROR: " + ex.Message);
				processDisconnect();
			}
		}

		/// <summary>
		/// Disconnected fires only on the change from connected, so repeated calls raise it once;
		/// the client is closed on every call and any exception is swallowed.
		/// </summary>
		private void processDisconnect()
		{
			try
			{
				if (IsConnected)
				{
					_IsConnected = false;

					try
					{
						if (Disconnected != null)
							Disconnected("");
					}
					catch
					{ }
				}

				if (_TcpClient != null) _TcpClient.Close();
			}
			catch { }
		}

		private void raiseLogEvent(string log)
		{
			if (LogEvent != null)
			{
				LogEvent(log);
			}
		}

		private void raiseLogEvent(Exception ex)
		{
			if (LogEvent != null)
			{
				LogEvent("EXCEPTION: " + ex.ToString());
			}
		}



	}
}
