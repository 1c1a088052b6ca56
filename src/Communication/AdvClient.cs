/*
 * Keeps a TCP client connection open on a background thread, reconnecting after each failure, and
 * turns incoming length-prefixed messages into events. Open starts a thread running DoWork. While
 * disconnected, that thread tries to connect every Timeout milliseconds. Once connected, it reads
 * HeaderLength bytes, lets HeaderParser turn them into a header object and a body length, reads
 * that many body bytes, hands them to BodyParser and raises DataReceived. Every read or send
 * failure goes through processDisconnect, which clears IsConnected, raises Disconnected and closes
 * the socket, so the loop reconnects. HeaderLength, HeaderParser and BodyParser must be set before
 * Open.
 */
using System;
using System.Net.Sockets;
using System.Threading;

namespace Calmefen.Common.Communication
{
    /// <summary>
    /// Network Client Extanded
    /// Using Client functions - Connect, Disconnect
    /// Also Using Reading buffer and Write Data
    /// </summary>
    public class AdvClient
    {
        public delegate void ConnectionChangedHandler(object client);
        public delegate void DataReceivedHandler(object header, object body);
        public delegate void LogEventHandler(string log);

        /// <summary>
        /// Receives the header object from HeaderParser and the body object from BodyParser for one
        /// message; exceptions thrown by handlers are swallowed so they cannot stop the reader
        /// thread.
        /// </summary>
        public event DataReceivedHandler DataReceived;
        /// <summary>
        /// Connected and Disconnected pass the TcpClient as their argument; handler exceptions are
        /// swallowed here as well.
        /// </summary>
        public event ConnectionChangedHandler Connected;
        public event ConnectionChangedHandler Disconnected;
        public event LogEventHandler LogEvent;

        /// <summary>
        /// Replaced by each Open and after each failed connection attempt, and read both by the
        /// reader thread and by callers of SendData.
        /// </summary>
        TcpClient m_TcpClient = null;
        Thread m_Thread = null;

        public string IpAddress { set; get; }
        public int PortNo { set; get; }
        /// <summary>
        /// Milliseconds, used three ways: the pause between connection attempts, the write timeout
        /// in _SendData and the body read timeout in readBody.
        /// </summary>
        public int Timeout { set; get; }
        public bool IsConnected { private set; get; }
        /// <summary>
        /// Upper bound on the body length taken from a header, checked before the body buffer is
        /// allocated; the default 50*1024*1024*10 is 524,288,000 bytes.
        /// </summary>
        public int MaxDataLength { set; get; }
        /// <summary>
        /// DoWork sizes its header buffer from this value once, when its thread starts, so a change
        /// only takes effect at the next Open.
        /// </summary>
        public int HeaderLength { set; get; }

        public IMessageParser HeaderParser { set; get; }
        public IMessageParser BodyParser { set; get; }

        /// <summary>
        /// When true, the reader thread only connects and then idles in 500 ms steps, and the
        /// caller reads the stream itself with ReadData.
        /// </summary>
        public bool UseSyncMode { set; get; }

        public AdvClient()
        {
            Timeout = 5000;
            MaxDataLength = 50 * 1024 * 1024 * 10;
            IsConnected = false;
        }

        public void Open()
        {
            Open(this.IpAddress, this.PortNo);
        }

        /// <summary>
        /// Stops any previous reader thread and socket, then starts a fresh thread; it returns
        /// before the connection exists, and the Connected event reports when it does.
        /// </summary>
        public void Open(string ipAddress, int portNo)
        {
            if (m_Thread != null)
            {
                m_Thread.Abort();
            }
            if (m_TcpClient != null)
            {
                m_TcpClient.Close();
            }

            IsConnected = false;
            this.IpAddress = ipAddress;
            this.PortNo = portNo;

            m_TcpClient = new TcpClient();
            m_Thread = new Thread(new ThreadStart(DoWork));
            // A background thread does not keep the process alive at exit.
            m_Thread.IsBackground = true;
            m_Thread.Start();

            raiseLogEvent(string.Format("Try Connect..., {0}:{1}", ipAddress, portNo));
        }

        /// <summary>
        /// Besides stopping the thread and the socket, this raises Disconnected if a connection was
        /// up, and nulls both fields so later SendData calls return false.
        /// </summary>
        public void Close()
        {
            if (m_Thread != null)
            {
                m_Thread.Abort();
            }
            if (m_TcpClient != null)
            {
                m_TcpClient.Close();
            }
            processDisconnect();

            m_Thread = null;
            m_TcpClient = null;
            IsConnected = false;

            raiseLogEvent("Closed");

        }

        /// <summary>
        /// Returns false when not connected or when the write fails; data must not be null, because
        /// its Length is read first.
        /// </summary>
        public bool SendData(byte[] data)
        {
            return _SendData(data, data.Length);
        }

        private bool _SendData(byte[] data, int length)
        {
            bool result = false;
            if (m_TcpClient != null && m_TcpClient.Connected)
            {
                try
                {
                    NetworkStream ns = m_TcpClient.GetStream();
                    // A failed or timed-out write closes the connection through processDisconnect,
                    // and the reader thread then starts reconnecting.
                    ns.WriteTimeout = Timeout;
                    ns.Write(data, 0, length);
                    result = true;
                }
                catch (Exception ex)
                {
                    raiseLogEvent("ERROR: " + ex.Message);
                    processDisconnect();
                }
            }
            else
            {
                result = false;
            }
            return result;
        }

        private void DoWork()
        {
            // One buffer is allocated per thread and reused for every header.
            byte[] buf = new byte[HeaderLength];
            while (true)
            {
                if (!IsConnected)
                {
                    try
                    {
                        // After processDisconnect has closed m_TcpClient, calling Connect on that
                        // closed client throws and lands in the general catch below, which builds
                        // a new client.
                        m_TcpClient.Connect(IpAddress, PortNo);
                        IsConnected = true;

                        // raise Connected event
                        try
                        {
                            if (Connected != null)
                            {
                                Connected(m_TcpClient);
                            }
                        }
                        catch (Exception) { }
                        // Goes straight to the connected branch without the 1 ms pause.
                        continue;
                    }
                    catch (ThreadAbortException)
                    {
                        continue;
                    }
                    catch (Exception)
                    {
                        // A failed attempt waits Timeout ms (5000 by default) and then retries
                        // with a new TcpClient, because a closed one cannot connect again.
                        processDisconnect();
                        Thread.Sleep(Timeout);
                        m_TcpClient = new TcpClient();
                        continue;
                    }
                }
                else
                {
                    try
                    {
                        if (UseSyncMode)
                        {
                            Thread.Sleep(500);
                            continue;
                        }

                        NetworkStream ns = m_TcpClient.GetStream();
                        // Infinite, so an idle connection waits for the next header for as long as
                        // it takes.
                        ns.ReadTimeout = -1;
                        int headerReadedLength = ns.Read(buf, 0, HeaderLength);
                        // A header split across segments is completed by further reads.
                        int readLength;
                        while (headerReadedLength > 0 && headerReadedLength < HeaderLength && (readLength = ns.Read(buf, headerReadedLength, HeaderLength - headerReadedLength)) > 0)
                        {
                            headerReadedLength += readLength;
                        }
                        // A Read of 0 means the peer closed the connection; for example, with
                        // HeaderLength 8, reads of 5 and then 0 leave 5 < 8, so the partial header
                        // is dropped and the connection is closed.
                        if (!m_TcpClient.Connected || headerReadedLength < HeaderLength)
                        {
                            processDisconnect();
                            continue;
                        }
                        if (headerReadedLength > HeaderLength)
                        {
                            raiseLogEvent("ERROR: " + "This received data is over header length limit. Len=" + headerReadedLength);
                        }

                        object header;
                        // The parser returns the body length in bytes; the header object is
                        // carried through unchanged to DataReceived.
                        int headerValue = HeaderParser.Parse(buf, out header);
                        readBody(m_TcpClient, headerValue, header);
                    }
                    catch (ThreadAbortException) { }
                    catch (Exception ex)
                    {
                        raiseLogEvent("ERROR: " + ex.Message);
                        processDisconnect();
                    }
                }

                // Yields briefly between iterations so the loop does not spin.
                Thread.Sleep(1);
            }
        }

        /// <summary>
        /// Reads exactly length bytes or returns null. Two limits apply: ReadTimeout makes a single
        /// blocked Read throw, and the TickCount check limits the whole body. With timeout 5000,
        /// pieces still arriving after 5000 ms lead to null and a disconnect. A length of 0 returns
        /// an empty array without reading.
        /// </summary>
        private byte[] _readData(TcpClient client, int length, int timeout)
        {
            int pos = 0;
            byte[] buf = new byte[length];
            NetworkStream ns = client.GetStream();
            ns.ReadTimeout = timeout;

            int startTick = Environment.TickCount;
            while (length > pos)
            {
                if (timeout != System.Threading.Timeout.Infinite && Environment.TickCount - startTick > timeout)
                {
                    raiseLogEvent("ERROR: Receive timeout occurred");
                    processDisconnect();
                    return null;
                }

                int bodyReadedLength = ns.Read(buf, pos, length - pos);
                if (!client.Connected || bodyReadedLength < 1)
                {
                    processDisconnect();
                    return null;
                }
                pos += bodyReadedLength;
            }

            return buf;
        }

        /// <summary>
        /// Exceptions raised after Close has disposed the socket (ObjectDisposedException,
        /// InvalidOperationException) are swallowed silently; any other failure is logged and drops
        /// the connection.
        /// </summary>
        private void readBody(TcpClient client, int length, object header)
        {
            try
            {
                // Checked before _readData allocates a buffer of length bytes, so a corrupt header
                // cannot force a huge allocation.
                if (length > MaxDataLength)
                {
                    raiseLogEvent("ERROR: " + string.Format("This received data is over length limit. Len={0}", length));
                    processDisconnect();
                    return;
                }
                object body;

                byte[] buf = _readData(client, length, this.Timeout);
                if (buf == null){
                    return;
                }

                // Only the out value is used; the parser's return value is ignored for bodies.
                BodyParser.Parse(buf, out body);

                // raise DataReceived event
                try
                {
                    if (DataReceived != null)
                    {
                        DataReceived(header, body);
                    }
                }
                catch (Exception) { }
            }
            catch (ThreadAbortException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex)
            {
                raiseLogEvent("ERROR: " + ex.Message);
                processDisconnect();
            }
        }

        /// <summary>
        /// Public read for UseSyncMode callers. The default timeout of -1 equals Timeout.Infinite,
        /// which disables both the elapsed-time check and the per-read timeout. Returns null on any
        /// failure.
        /// </summary>
        public byte[] ReadData(TcpClient client, int length, int timeout = -1)
        {
            try
            {
                return _readData(client, length, timeout);
            }
            catch (ThreadAbortException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex)
            {
                raiseLogEvent("ERROR: " + ex.Message);
                processDisconnect();
            }
            return null;
        }

        /// <summary>
        /// Raises Disconnected only on the change from connected to not connected, so several
        /// failure paths and Close do not fire it twice. The socket is closed on every call, and
        /// any exception from closing is ignored.
        /// </summary>
        private void processDisconnect()
        {
            try
            {
                if (IsConnected)
                {
                    IsConnected = false;
                    try
                    {
                        if (Disconnected != null)
                        {
                            Disconnected(m_TcpClient);
                        }
                    }
                    catch { }
                }

                if (m_TcpClient != null)
                {
                    m_TcpClient.Close();
                }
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
