/*
 * Listens for TCP clients on every local interface at PortNo and exchanges frames made of a 4-byte
 * Int32 body length followed by the body. A background thread accepts clients, records each in
 * _ClientList and in _ClientAddressList under its remote endpoint string, raises Connected and
 * starts an asynchronous header read. readHeaderCallback then reads the body synchronously, raises
 * DataReceived and starts the next header read, so each client has one frame in progress at a
 * time. Send writes to all clients or to one endpoint, and Open must run first. Both collections
 * change only under the lock on _ClientList; processDisconnect removes a single client from both,
 * closes it and recomputes IsConnected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Calmefen.Common.Communication
{
    /// <summary>
    /// Defines a server for a TCP/IP communication.
    /// Read/write is based on async.
    /// Data frame = HEADER(4 bytes) + BODY(from zero to upper limit)
    ///  HEADER: Body length
    /// </summary>
    public class Server : ITcpConnector
    {
        /// <summary>
        /// Listener IP Address
        /// </summary>
        public string IpAddress { get; set; }

        /// <summary>
        /// Listener Port
        /// </summary>
        public int PortNo { get; set; }

        /// <summary>
        /// Milliseconds; used as the write timeout and as the limit for reading one whole body.
        /// </summary>
        public int Timeout { get; set; }

        /// <summary>
        /// Zero or less turns the limit off; doWork shows which client is dropped when the count is
        /// reached.
        /// </summary>
        public int MaxConnection { get; set; }

        public int MaxDataLength { get; set; }

        public bool IsConnected
        {
            get
            {
                return _IsConnected;
            }
        }

        public event DataReceivedHandler DataReceived;

        public event ConnectionChangedHandler Connected;

        public event ConnectionChangedHandler Disconnected;

        public event LogEventHandler LogEvent;

        #region Private Members
        private TcpListener _Listener;
        private Thread _Thread;
        private bool _IsConnected;
        /// <summary>
        /// Both collections hold the same clients; the dictionary key is the remote endpoint
        /// string, which is also what Connected, Disconnected and DataReceived report.
        /// </summary>
        private List<TcpClient> _ClientList = new List<TcpClient>();
        private Dictionary<string, TcpClient> _ClientAddressList = new Dictionary<string, TcpClient>();
        #endregion

        /// <summary>
        /// 생성자
        /// </summary>
        public Server()
        {
            PortNo = 5555;
            Timeout = 5000;
            MaxConnection = 50;
            MaxDataLength = 524288000;
            _IsConnected = false;
        }

        /// <summary>
        /// Port의 Listen을 시작한다.
        /// </summary>
        public void Open()
        {
            _Open(PortNo);
        }

        private void _Open(int portNo)
        {
            // Open can be called on a running server: the old listener, worker and clients are
            // shut down before the new listener starts.
            if (_Listener != null) _Listener.Stop();
            _Listener = null;

            if (_Thread != null) _Thread.Abort();

            processDisconnectAll();

            _IsConnected = false;
            PortNo = portNo;
            // Binds to IPAddress.Any, so every local interface accepts on PortNo.
            _Listener = new TcpListener(new IPEndPoint(System.Net.IPAddress.Any, PortNo));
            _Listener.Start();

            _Thread = new Thread(doWork);
            _Thread.IsBackground = true;
            _Thread.Start();

            raiseLogEvent("Listener started..., Port=" + portNo);
        }

        public void Close()
        {
            try
            {
                // Stopping the listener releases a blocked AcceptTcpClient with an exception
                // before the worker is aborted.
                if (_Listener != null) _Listener.Stop();
                _Listener = null;

                if (_Thread != null) _Thread.Abort();
            }
            catch { }

            processDisconnectAll();

            _Thread = null;
            _Listener = null;
            _IsConnected = false;

            raiseLogEvent("Closed");
        }

        public bool Send(byte[] data)
        {
            bool result = false;

            // The lock keeps accept and disconnect from changing the list during the broadcast,
            // which is why _Send queues disconnects to run outside this lock.
            lock (_ClientList)
            {
                // Clients are written to in parallel; result is true if at least one write
                // succeeded, and it only ever moves from false to true, so concurrent writes to it
                // agree.
                Parallel.ForEach(_ClientList, client =>
                {
                    if (_Send(client, data, data.Length)) result = true;
                });
            }

            return result;
        }

        public bool Send(string destAddress, byte[] data)
        {
            // The lock keeps accept and disconnect from changing the dictionary during the lookup.
            lock (_ClientList)
            {
                // An unknown endpoint returns false without writing anything.
                if (!_ClientAddressList.ContainsKey(destAddress))
                    return false;

                return _Send(_ClientAddressList[destAddress], data, data.Length);
            }
        }

        private bool _Send(TcpClient client, byte[] data, int length)
        {
            if (client == null)
                return false;

            bool result = false;

            // Connected reflects the last socket operation, so a peer that vanished without
            // closing is noticed only when a write fails.
            if (client.Connected)
            {
                try
                {
                    NetworkStream stream = client.GetStream();
                    stream.WriteTimeout = Timeout;
                    // The header is the Int32 length in BitConverter order, the same order
                    // readHeaderCallback decodes.
                    stream.Write(BitConverter.GetBytes(length), 0, 4);
                    stream.Write(data, 0, length);

                    result = true;
                }
                catch (Exception ex)
                {
                    raiseLogEvent(string.Format("ERROR: [{0}] {1}"
                        , client.Client.RemoteEndPoint.ToString()
                        , ex.ToString()));

                    ThreadPool.QueueUserWorkItem(
                        o =>
                        {
                            processDisconnect(client);
                        }
                        );
                }
            }

            return result;
        }

        #region Private Methods
        private void doWork()
        {
            int headerLength = 4;
            TcpClient client;

            // Runs until _Listener is null or the thread is aborted.
            while (null != _Listener)
            {
                try
                {
                    client = _Listener.AcceptTcpClient();
                    TcpClient o_client = null;
                    // Any accepted client marks the server connected; processDisconnect recomputes
                    // the flag later.
                    _IsConnected = true;

                    lock (_ClientList)
                    {
                        _ClientList.Add(client);
                        // A second client with the same endpoint string makes Add throw; the catch
                        // below logs it and skips the rest of this client's setup.
                        _ClientAddressList.Add(client.Client.RemoteEndPoint.ToString(), client);
                        // Once the count reaches the limit after adding, one client is chosen for
                        // removal: the last in the list that reports not connected, else the
                        // oldest. With MaxConnection 50, accepting the 50th client evicts one,
                        // leaving 49.
                        if (MaxConnection > 0 && _ClientList.Count >= MaxConnection)
                        {
                            try
                            {
                                foreach(var c in _ClientList)
                                {
                                    if (c.Connected == false)
                                        o_client = c;
                                }
                                if(o_client == null)
                                    o_client = _ClientList.First();
                            }
                            catch { }
                        }
                    }

                    try
                    {
                        // Connected receives the remote endpoint string; subscriber exceptions are
                        // swallowed.
                        if(Connected != null)
                            Connected(client.Client.RemoteEndPoint.ToString());
                    }
                    catch {}

                    AsyncIOObject state = new AsyncIOObject();
                    // Only the first 4 bytes of this buffer are used, for the length header.
                    state.Buffer = new byte[10];
                    state.Client = client;

                    NetworkStream stream = client.GetStream();
                    // No read timeout, since the next header may come at any time.
                    stream.ReadTimeout = -1;
                    stream.BeginRead(
                        state.Buffer
                        , 0
                        , headerLength
                        , readHeaderCallback
                        , state
                        );

                    // The eviction runs after the new client's read has started and outside the
                    // lock.
                    if (o_client != null)
                        processDisconnect(o_client);
                }
                catch(ThreadAbortException)
                {
                }
                catch(Exception ex)
                {
                    raiseLogEvent(ex);
                }

                // Accepts at most one client every 500 ms.
                Thread.Sleep(500);
            }
        }

        private void readHeaderCallback(IAsyncResult ar)
        {
            AsyncIOObject state = null;
            NetworkStream stream = null;

            try
            {
                state = (AsyncIOObject)ar.AsyncState;
                stream = state.Client.GetStream();
                // EndRead gives the number of header bytes received so far; 0 means the peer
                // closed.
                int length = stream.EndRead(ar);

                // A header split across segments is completed by blocking reads; a zero read
                // means the peer closed.
                int count;
                while (length > 0 && length < 4 && (count = stream.Read(state.Buffer, length, 4 - length)) > 0)
                    length += count;
                if (!state.Client.Connected || length < 4)
                {
                    processDisconnect(state.Client);
                    return;
                }
                else if (length > 4)
                {
                    raiseLogEvent(string.Format("ERROR: [{0}] This received data is over header length limit. Len={1}"
                        , state.Client.Client.RemoteEndPoint.ToString()
                        , length));
                }

                // A 4-byte header, e.g. bytes 10 00 00 00 on a little-endian host, gives a body
                // length of 16.
                int dataLength = BitConverter.ToInt32(state.Buffer, 0);

                // The body is read on this callback thread, and the next header read starts only
                // after DataReceived returns, so frames from one client never overlap.
                readBody(state.Client, dataLength);

                // readBody set a finite read timeout; it is set back to infinite for the wait on
                // the next header.
                stream.ReadTimeout = -1;
                stream.BeginRead(
                    state.Buffer
                    , 0
                    , 4
                    , readHeaderCallback
                    , state
                    );
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception ex)
            {
                // ObjectDisposedException and InvalidOperationException end this client's read
                // loop silently; other errors are logged and disconnect it.
                raiseLogEvent(string.Format("ERROR: [{0}] {1}"
                    , state.Client.Client.RemoteEndPoint.ToString()
                    , ex.Message));
                processDisconnect(state.Client);
            }
        }

        private void readBody(TcpClient client, int length)
        {
            try
            {
                // A negative or too large length disconnects the client, since the body cannot be
                // skipped.
                if (length < 0 || length > MaxDataLength)
                {
                    raiseLogEvent(string.Format("ERROR: [{0}] This received data is over length limit. Len={1}"
                        , client.Client.RemoteEndPoint.ToString()
                        , length));
                    processDisconnect(client);
                    return;
                }

                int offset = 0;
                // Starts at no more than 64 KiB and doubles when full, capped at length, so body
                // ends exactly length bytes long: 100000 grows 65536, 100000. A length of 0 skips
                // the loop and raises DataReceived with an empty array.
                byte[] body = new byte[Math.Min(length, 65536)];
                NetworkStream stream = client.GetStream();

                // Timeout bounds each Read and, through the TickCount check, the whole body; going
                // over either one disconnects the client.
                stream.ReadTimeout = Timeout;

                int tick = Environment.TickCount;
                while (length > offset)
                {
                    //Timeout check
                    if ((Environment.TickCount - tick) > Timeout)
                    {
                        raiseLogEvent(string.Format("ERROR: [{0}] Receive timeout occurred"
                            , client.Client.RemoteEndPoint.ToString()));
                        processDisconnect(client);
                        return;
                    }

                    if (offset == body.Length)
                        Array.Resize(ref body, (int)Math.Min((long)length, (long)body.Length * 2));

                    int count = stream.Read(body, offset, body.Length - offset);

                    // A zero-byte read or a socket no longer connected ends the client.
                    if (!client.Connected || count < 1)
                    {
                        processDisconnect(client);
                        return;
                    }

                    offset += count;
                }

                try
                {
                    // DataReceived runs on the I/O callback thread with the endpoint string and
                    // the body; handler exceptions are swallowed.
                    if (DataReceived != null)
                        DataReceived(client.Client.RemoteEndPoint.ToString(), body);
                }
                catch { }
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception ex)
            {
                raiseLogEvent(string.Format("ERROR: [{0}] {1}"
                    , client.Client.RemoteEndPoint.ToString()
                    , ex.Message));
                processDisconnect(client);
            }
        }

        private void processDisconnect(TcpClient client)
        {
            try
            {
                if (client != null)
                {
                    lock (_ClientList)
                    {
                        // The client leaves both collections before it is closed, so later sends
                        // skip it even if closing fails.
                        _ClientList.Remove(client);
                        _ClientAddressList.Remove(client.Client.RemoteEndPoint.ToString());
                    }

                    try
                    {
                        if (Disconnected != null)
                            Disconnected(client.Client.RemoteEndPoint.ToString());

                        client.Close();
                    }
                    catch { }
                }

                // IsConnected stays true while any remaining client reports Connected.
                if (_ClientList.Count == 0)
                    _IsConnected = false;
                else
                {
                    // Is IsConnectedd Check.
                    if (_ClientList.FirstOrDefault(o => o.Connected) != null)
                        _IsConnected = true;
                    else
                        _IsConnected = false;
                }
            }
            catch { }
        }

        private void processDisconnectAll()
        {
            try
            {
                // The flag is cleared before the loop, and only clients still Connected raise
                // Disconnected; all clients are closed.
                _IsConnected = false;

                lock (_ClientList)
                {
                    foreach (TcpClient client in _ClientList)
                    {
                        if (client.Connected)
                        {
                            try
                            {
                                if(Disconnected != null)
                                    Disconnected(client.Client.RemoteEndPoint.ToString());

                                client.Close();
                            }
                            catch { }
                        }
                        else
                            client.Close();
                    }

                    // Both collections are cleared together, keeping them in step.
                    _ClientList.Clear();
                    _ClientAddressList.Clear();
                }
            }
            catch { }
        }

        private void raiseLogEvent(string log)
        {
            if (this.LogEvent != null)
                this.LogEvent(log);
        }

        /// <summary>
        /// Logs the full exception text with its stack trace; doWork uses it for accept-loop
        /// failures.
        /// </summary>
        private void raiseLogEvent(Exception ex)
        {
            if (this.LogEvent != null)
                this.LogEvent("EXCEPTION: " + ex.ToString());
        }
        #endregion

        /// <summary>
        /// State passed through BeginRead so that readHeaderCallback knows which client and buffer
        /// a finished read belongs to.
        /// </summary>
        private class AsyncIOObject
        {
            public byte[] Buffer { get; set; }
            public TcpClient Client { get; set; }
        }
    }
}
