/*
 * Runs a TCP server that accepts clients on a background thread, keeps them in a shared list and
 * splits each incoming stream into messages made of a fixed-length header followed by a body.
 * doWork accepts a client, drops an older one when MaxClient is reached, raises Connected and
 * starts an asynchronous header read. readHeaderCallback completes the header and asks
 * HeaderParser for the body length. readBody then reads that many bytes, hands them to BodyParser
 * and raises DataReceived with both parsed objects. HeaderLength, HeaderParser and BodyParser must
 * be set before a client connects. Any failed read or write ends in processDisconnect, which drops
 * the client and recomputes IsConnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Calmefen.Common.Communication
{
    public class AdvServer
    {
        /// <summary>
        /// header and body are the objects the two parsers produced; client is the TcpClient passed
        /// as object, and source is its remote endpoint as text.
        /// </summary>
        public delegate void DataReceivedHandler(AdvServer server, object client, string source, object header, object body);
        public delegate void ConnectionChangedHandler(AdvServer server, object client, string source);
        public delegate void LogEventHandler(AdvServer server, string log);
        public event DataReceivedHandler DataReceived;
        public event ConnectionChangedHandler Connected;
        public event ConnectionChangedHandler Disconnected;
        public event LogEventHandler LogEvent;

        public int PortNo { get; set; }
        /// <summary>
        /// Milliseconds, default 5000; used as the write timeout in _SendData and as the whole-body
        /// deadline in readBody.
        /// </summary>
        public int Timeout { get; set; }
        /// <summary>
        /// When the list already holds this many clients, a new client is still accepted and an
        /// existing one is dropped; zero or less means no limit.
        /// </summary>
        public int MaxClient { get; set; }
        /// <summary>
        /// Set true on every accept and recomputed by processDisconnect, where it ends true only if
        /// a listed client still reports Connected.
        /// </summary>
        public bool IsConnected { get; private set; }
        /// <summary>
        /// A client that announces a longer body is logged and disconnected; the default is
        /// 500 * 1024 * 1024 = 524,288,000 bytes.
        /// </summary>
        public int MaxDataLength { get; set; }

        /// <summary>
        /// Size of every header read and of each client's reused header buffer; it must match what
        /// HeaderParser expects, e.g. 9 or 13 for the Melsec header parser, which rejects other
        /// lengths.
        /// </summary>
        public int HeaderLength { get; set; }
        public IMessageParser HeaderParser { get; set; }

        public IMessageParser BodyParser { get; set; }
        /// <summary>
        /// When true, no background reads are started and the caller pulls bytes with ReadData. The
        /// flag is checked again after each message, so turning it on stops an existing client's
        /// read loop after its current message.
        /// </summary>
        public bool UseSyncMode { get; set; }

        private TcpListener m_Listener;
        private Thread m_Thread;
        /// <summary>
        /// Shared by the accept thread, the read callbacks and the senders; adding, removing,
        /// clearing and broadcasting all take its lock.
        /// </summary>
        private List<TcpClient> m_ClientList = new List<TcpClient>();

        public AdvServer()
        {
            PortNo = 5555;
            Timeout = 5000;
            MaxClient = 50;
            MaxDataLength = 500 * 1024 * 1024;
            IsConnected = false;
        }

        public void Open()
        {
            Open(this.PortNo);
        }

        /// <summary>
        /// Stops any running accept thread and listener and closes the current clients before
        /// binding a new listener to every local address on portNo; IsConnected stays false until
        /// the next accept.
        /// </summary>
        public void Open(int portNo)
        {
            if (m_Thread != null)
            {
                m_Thread.Abort();
            }
            if (m_Listener != null)
            {
                m_Listener.Stop();
            }
            processDisconnectAll();

            this.IsConnected = false;
            this.PortNo = portNo;

            m_Listener = new TcpListener(IPAddress.Any, PortNo);
            m_Listener.Start();

            m_Thread = new Thread(doWork);
            m_Thread.IsBackground = true;
            m_Thread.Start();
            raiseLogEvent("Port Open, Port=" + portNo.ToString());
        }

        /// <summary>
        /// Nulling m_Listener is what ends doWork's loop.
        /// </summary>
        public void Close()
        {
            if (m_Thread != null)
            {
                m_Thread.Abort();
            }
            if (m_Listener != null)
            {
                m_Listener.Stop();
            }
            processDisconnectAll();
            m_Thread = null;
            m_Listener = null;
            IsConnected = false;
            raiseLogEvent("Port Closed, Port=" + PortNo.ToString());
        }

        /// <summary>
        /// Returns true if the write succeeded on at least one client, and false for an empty list.
        /// The lock is held until every parallel write finishes, so accepts and disconnects wait
        /// meanwhile.
        /// </summary>
        public bool SendData(byte[] data)
        {
            bool result = false;
            lock (m_ClientList)
            {
                Parallel.ForEach(m_ClientList, (client) =>
                {
                    if (_SendData(client, data, data.Length)) result = true;
                });
            }
            return result;
        }

        public bool SendData(object client, byte[] data)
        {
            return _SendData(client, data, data.Length);
        }

        /// <summary>
        /// Returns false when clientObj is not a TcpClient, is not connected, or the write throws;
        /// each write is bounded by Timeout.
        /// </summary>
        private bool _SendData(object clientObj, byte[] data, int length)
        {
            TcpClient client = clientObj as TcpClient;
            if (client == null)
            {
                return false;
            }
            bool result = false;
            if (client.Connected)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    stream.WriteTimeout = Timeout;
                    stream.Write(data, 0, length);
                    result = true;
                }
                catch (Exception ex)
                {
                    raiseLogEvent(string.Format("ERROR: [{0}] {1}", client.Client.RemoteEndPoint.ToString(), ex.Message));
                    // Queued rather than run here: processDisconnect needs m_ClientList's lock,
                    // which a broadcasting SendData holds while it waits for this worker.
                    ThreadPool.QueueUserWorkItem((o) =>
                    {
                        processDisconnect(client);
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Accept loop for the thread started by Open, running until m_Listener is null. Exceptions
        /// other than ThreadAbortException are logged. Each accepted client or logged error is
        /// followed by a 500 ms pause, which allows at most about two accepts per second.
        /// </summary>
        private void doWork()
        {
            while (m_Listener != null)
            {
                try
                {
                    TcpClient client = m_Listener.AcceptTcpClient();
                    TcpClient removeClient = null;
                    this.IsConnected = true;

                    lock (m_ClientList)
                    {
                        // Picks the last client in list order that no longer reports Connected, or
                        // else the oldest one. With MaxClient 50 and 50 live clients, the first is
                        // removed after the new one is added, leaving 50.
                        if (MaxClient > 0 && m_ClientList.Count >= MaxClient)
                        {
                            try
                            {
                                foreach (var c in m_ClientList)
                                {
                                    if (c.Connected == false)
                                    {
                                        removeClient = c;
                                    }
                                }
                                if (removeClient == null)
                                {
                                    removeClient = m_ClientList.First();
                                }
                            }
                            catch { }
                        }
                        m_ClientList.Add(client);
                    }
                    if (removeClient != null)
                    {
                        processDisconnect(removeClient);
                    }

                    try
                    {
                        if (Connected != null)
                        {
                            // BeginInvoke runs each handler on the thread pool, so a slow handler
                            // does not delay accepting the next client; it takes one handler at a
                            // time.
                            foreach (ConnectionChangedHandler handler in Connected.GetInvocationList())
                                handler.BeginInvoke(this, client, client.Client.RemoteEndPoint.ToString(), null, null);
                        }
                    }
                    catch { }
                    // In sync mode the client is only listed and announced; nothing reads from it
                    // until ReadData is called.
                    if (UseSyncMode == false)
                    {
                        var o = new AsyncIOObject();
                        // One buffer per client, reused for every header it sends.
                        o.Buffer = new byte[HeaderLength];
                        o.Client = client;

                        var stream = client.GetStream();
                        // An idle client may wait indefinitely between messages; only the body
                        // read is bounded by Timeout.
                        stream.ReadTimeout = System.Threading.Timeout.Infinite;
                        stream.BeginRead(o.Buffer, 0, HeaderLength, new AsyncCallback(readHeaderCallback), o);
                    }
                }
                catch (ThreadAbortException) { }
                catch (Exception ex)
                {
                    raiseLogEvent(ex);
                }
                Thread.Sleep(500);
            }
        }

        /// <summary>
        /// Runs as the BeginRead callback for each header. It reads the body synchronously and
        /// raises DataReceived before starting the next header read. One client's messages are
        /// therefore handled one at a time and in order, and a slow handler holds up only that
        /// client.
        /// </summary>
        private void readHeaderCallback(IAsyncResult ar)
        {
            AsyncIOObject o = null;
            NetworkStream stream = null;

            try
            {
                o = (AsyncIOObject)ar.AsyncState;
                stream = o.Client.GetStream();
                int headerLen = stream.EndRead(ar);
                // A header split across segments is completed by blocking reads; a read of 0 at
                // end of stream is treated as a disconnect.
                int len;
                while (headerLen > 0 && headerLen < HeaderLength && (len = stream.Read(o.Buffer, headerLen, HeaderLength - headerLen)) > 0)
                {
                    headerLen += len;
                }
                // EndRead returning 0 means the peer closed the stream.
                if (o.Client.Connected == false || headerLen < HeaderLength)
                {
                    processDisconnect(o.Client);
                    return;
                }

                if (headerLen > HeaderLength)
                {
                    raiseLogEvent(string.Format("ERROR: [{0}] This received data is over header length limit. Len={1}", o.Client.Client.RemoteEndPoint.ToString(), headerLen));
                }

                object headerData;
                // The parser's return is the body length. A header it rejects gives 0, so readBody
                // reads an empty body and DataReceived still fires; with the Melsec parsers, both
                // the header and the body are then null.
                int bodyLen = HeaderParser.Parse(o.Buffer, out headerData);

                readBody(o.Client, bodyLen, headerData);

                if (UseSyncMode == false)
                {
                    stream.ReadTimeout = System.Threading.Timeout.Infinite;
                    stream.BeginRead(o.Buffer, 0, HeaderLength, new AsyncCallback(readHeaderCallback), o);
                }
            }
            catch (ThreadAbortException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex)
            {
                raiseLogEvent(string.Format("ERROR: [{0}] {1}", o.Client.Client.RemoteEndPoint.ToString(), ex.Message));
                processDisconnect(o.Client);
            }
        }
        /// <summary>
        /// Reads exactly length bytes, or returns null after disconnecting the client; a length of
        /// 0 returns an empty array without reading. Before each Read the elapsed time since entry
        /// is checked, so with timeout 5000 a client that trickles bytes is dropped at the first
        /// check past 5000 ms. ReadTimeout also limits each single Read, and its timeout exception
        /// reaches the caller's catch.
        /// </summary>
        private byte[] _readData(TcpClient client, int length, int timeout)
        {
            int read = 0;
            byte[] buf = new byte[length];
            var stream = client.GetStream();
            stream.ReadTimeout = timeout;
            int tick = Environment.TickCount;

            while (length > read)
            {
                if (timeout != System.Threading.Timeout.Infinite)
                {
                    if (Environment.TickCount - tick > timeout)
                    {
                        raiseLogEvent(string.Format("ERROR: [{0}] Receive timeout occurred", client.Client.RemoteEndPoint.ToString()));
                        processDisconnect(client);
                        return null;
                    }
                }

                var len = stream.Read(buf, read, length - read);
                if (client.Connected == false || len < 1)
                {
                    processDisconnect(client);
                    return null;
                }
                read += len;
            }
            return buf;
        }
        /// <summary>
        /// Rejects an announced length above MaxDataLength before any buffer is allocated, then
        /// reads the body with Timeout as the deadline.
        /// </summary>
        private void readBody(TcpClient client, int length, object header)
        {
            try
            {
                if (length > MaxDataLength)
                {
                    raiseLogEvent(string.Format("ERROR: [{0}] This received data is over length limit. Len={1}", client.Client.RemoteEndPoint.ToString(), length));
                    processDisconnect(client);
                    return;
                }

                object bodyData;
                byte[] buf = _readData(client, length, this.Timeout);
                // A null buffer means _readData has already disconnected the client.
                if (buf == null) return;

                // The parser's return value is not used here; only bodyData is passed on.
                BodyParser.Parse(buf, out bodyData);
                // Exceptions from DataReceived handlers are swallowed so the connection and its
                // read loop continue.
                try
                {
                    if (DataReceived != null)
                    {
                        DataReceived(this, client, client.Client.RemoteEndPoint.ToString(), header, bodyData);
                    }
                }
                catch
                {
                }
            }
            catch (ThreadAbortException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex)
            {
                raiseLogEvent(string.Format("ERROR: [{0}] {1}", client.Client.RemoteEndPoint.ToString(), ex.Message));
                processDisconnect(client);
            }
        }

        /// <summary>
        /// For UseSyncMode callers: reads the same way as the body path, but with no deadline by
        /// default, and returns null instead of throwing.
        /// </summary>
        public byte[] ReadData(TcpClient client, int length, int timeout = System.Threading.Timeout.Infinite)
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
                raiseLogEvent(string.Format("ERROR: [{0}] {1}", client.Client.RemoteEndPoint.ToString(), ex.Message));
                processDisconnect(client);
            }
            return null;
        }

        /// <summary>
        /// Removes the client, raises Disconnected on the calling thread, then closes the socket.
        /// IsConnected ends true only if a remaining client still reports Connected; a null client
        /// just recomputes it.
        /// </summary>
        private void processDisconnect(TcpClient client)
        {
            try
            {
                if (client != null)
                {
                    lock (m_ClientList)
                    {
                        m_ClientList.Remove(client);
                    }
                    try
                    {
                        if (Disconnected != null)
                        {
                            Disconnected(this, client, client.Client.RemoteEndPoint.ToString());
                        }
                        client.Close();
                    }
                    catch { }
                }

                if (m_ClientList.Count == 0)
                {
                    this.IsConnected = false;
                }
                else
                {
                    if (m_ClientList.FirstOrDefault(o => o.Connected) != null)
                    {
                        this.IsConnected = true;
                    }
                    else
                    {
                        this.IsConnected = false;
                    }
                }
            }
            catch { }
        }
        private void processDisconnectAll()
        {
            try
            {
                // Only clients that are still connected get a Disconnected event; all clients are
                // closed and dropped from the list.
                lock (m_ClientList)
                {
                    foreach (var client in m_ClientList)
                    {
                        if (client.Connected)
                        {
                            try
                            {
                                if (Disconnected != null)
                                {
                                    Disconnected(this, client, client.Client.RemoteEndPoint.ToString());
                                }
                                client.Close();
                            }
                            catch { }
                        }
                        else
                        {
                            client.Close();
                        }
                    }
                    m_ClientList.Clear();
                }
                IsConnected = false;
            }
            catch { }
        }

        /// <summary>
        /// Handlers run synchronously on whichever thread logs, including the read callbacks.
        /// </summary>
        private void raiseLogEvent(string log)
        {
            if (LogEvent != null)
            {
                LogEvent(this, log);
            }
        }
        private void raiseLogEvent(Exception ex)
        {
            if (LogEvent != null)
            {
                LogEvent(this, "EXCEPTION: " + ex.ToString());
            }
        }

        /// <summary>
        /// State carried through BeginRead to readHeaderCallback.
        /// </summary>
        class AsyncIOObject
        {
            public byte[] Buffer { get; set; }
            public TcpClient Client { get; set; }
        }
    }
}
