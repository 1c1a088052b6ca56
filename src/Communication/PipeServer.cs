/*
 * Runs a named-pipe server that accepts clients on a background thread, keeps every connected
 * stream in a shared list, and exchanges length-prefixed messages: a 4-byte length from
 * BitConverter followed by that many bytes. Open starts the accept loop in doWork, which hands
 * each new connection to an asynchronous header read. readHeaderCallback then reads the body
 * synchronously through readBody and _readData, raises DataReceived and posts the next header
 * read. Sends write the same framing. Failures route the stream to processDisconnect, which
 * removes it from the list under its lock, raises Disconnected and closes it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;

namespace Calmefen.Common.Communication
{
    public class PipeServer
    {
        //event
        public event DataReceivedHandler DataReceived;
        public event ConnectionChangedHandler Connected;
        public event ConnectionChangedHandler Disconnected;
        public event LogEventHandler LogEvent;

        //properity
        public string PipeName { get; set; }
        /// <summary>
        /// Milliseconds; used as the write timeout for sends and as the time limit for reading a
        /// body in readBody.
        /// </summary>
        public int Timeout { get; set; }
        /// <summary>
        /// Passed as the maximum number of server instances each time a pipe instance is created in
        /// doWork.
        /// </summary>
        public int MaxClient { get; set; }
        /// <summary>
        /// Upper bound on a received body length; the default 500 * 1024 * 1024 is 524,288,000
        /// bytes.
        /// </summary>
        public int MaxDataLength { get; set; }

        Thread m_Thread;
        /// <summary>
        /// Connected client streams; adds, removes, broadcasts and clears all lock on this list
        /// itself.
        /// </summary>
        List<Stream> m_PipeStreamList = new List<Stream>();

        //--------------------------------------------
        //    Constructor Method
        //--------------------------------------------
        public PipeServer()
        {
            PipeName = "_lms_app";
            Timeout = 5000;
            MaxClient = 50;
            MaxDataLength = 500 * 1024 * 1024;
        }

        public void Open(int portNo)
        {
            // Stops any running accept loop and drops the existing clients before a new loop
            // starts.
            if(m_Thread != null) { m_Thread.Abort(); }

            if (m_PipeStreamList != null)
            {
                lock (m_PipeStreamList) m_PipeStreamList.ForEach(t => { t.Close(); });
            }

            processDisconnectAll();

            m_Thread = new Thread(doWork);
            // A background thread does not keep the process alive after the foreground threads
            // end.
            m_Thread.IsBackground = true;
            m_Thread.Start();

            raiseLogEvent("Started..., Pipe=" + PipeName);
        }

        public void Close()
        {
            if (m_Thread != null) { m_Thread.Abort(); }

            if (m_PipeStreamList != null)
            {
                lock (m_PipeStreamList) m_PipeStreamList.ForEach(t => { t.Close(); });
            }

            processDisconnectAll();
            m_Thread = null;

            raiseLogEvent("Closed");
        }

        public bool SendData(byte[] data)
        {
            bool result = false;
            lock (m_PipeStreamList)
            {
                // Writes to every client concurrently while the list stays locked; result becomes
                // true if any one write succeeds, so it stays false when no client is connected.
                Parallel.ForEach(m_PipeStreamList, client =>
                {
                    if (_SendData(client, data, data.Length)) result = true;
                });
            }

            return result;
        }

        public bool SendData(Stream client, byte[] data)
        {
            return _SendData(client, data, data.Length);
        }

        bool _SendData(Stream client, byte[] data, int length)
        {
            bool result = false;
            try
            {
                if (client.CanTimeout) client.WriteTimeout = Timeout;

                // The header is the body length in the machine's byte order, matching the
                // BitConverter.ToInt32 decode in readHeaderCallback.
                client.Write(BitConverter.GetBytes(length), 0, 4);
                client.Write(data, 0, length);

                result = true;
            }
            catch (Exception ex)
            {
                raiseLogEvent(string.Format("ERROR: [{0}] {1}", client.ToString(), ex.ToString()));
                // Queuing lets processDisconnect take the list lock after the broadcast in
                // SendData releases it, instead of a parallel worker waiting on a lock that its
                // caller holds while that caller waits for the worker.
                ThreadPool.QueueUserWorkItem(o => 
                {
                    processDisconnect(client);
                });
                
            }
            return result;
        }

        /// <summary>
        /// Carries the 4-byte header buffer and its stream through BeginRead to readHeaderCallback.
        /// </summary>
        class AsyncIOObject
        {
            public byte[] Buffer { get; set; }
            public Stream Stream { get; set; }
        }
        //--------------------------------------------
        //    Process Method
        //--------------------------------------------
        void doWork()
        {
            NamedPipeServerStream client = null;
            AsyncIOObject state = null;
            while (true)
            {
                try
                {
                    // A fresh instance is made on each pass; all share PipeName, and MaxClient
                    // caps how many may exist at once.
                    client = new NamedPipeServerStream(PipeName, PipeDirection.InOut, MaxClient, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    // Blocks until a client connects, so the next instance is created only after
                    // this one is handed to the read chain.
                    client.WaitForConnection();

                    lock (m_PipeStreamList)
                    {
                        m_PipeStreamList.Add(client);
                    }

                    if (Connected != null)
                    {
                        try { Connected(this, client); }
                        catch { }
                    }

                    state = new AsyncIOObject();
                    state.Buffer = new byte[4];
                    state.Stream = client;

                    // Header waits have no timeout, so an idle client stays connected; only body
                    // reads are timed.
                    if (client.CanTimeout) client.ReadTimeout = System.Threading.Timeout.Infinite;
                    // The asynchronous read frees this loop to accept the next client.
                    client.BeginRead(state.Buffer, 0, 4, readHeaderCallback, state);
                }
                catch (ThreadAbortException) { }
                catch (Exception ex)
                {
                    raiseLogEvent(ex);
                }

                // Pauses half a second after each accepted client or error, so repeated failures
                // do not spin the loop.
                System.Threading.Thread.Sleep(500);
            }
        }

        void readHeaderCallback(IAsyncResult ar)
        {
            AsyncIOObject state = null;
            try
            {
                state = (AsyncIOObject)ar.AsyncState;
                Stream stream = state.Stream;
                // A short read, including 0 at end of stream, counts as a lost client; a header is
                // never assembled from several reads.
                int rLength = stream.EndRead(ar);
                if (rLength < 4)
                {
                    processDisconnect(state.Stream);
                    return;
                }

                if (rLength > 4)
                {
                    raiseLogEvent(string.Format("ERROR: [{0}] This received data is over header length limit. Len={1}", state.Stream.ToString(), rLength));
                }

                int readLength = BitConverter.ToInt32(state.Buffer, 0);
                // The body is read on this callback thread, for up to Timeout, before the next
                // header read is posted, so the next read starts at a header. DataReceived
                // handlers run here too and delay that read until they return.
                readBody(state.Stream, readLength);

                if (stream.CanTimeout) stream.ReadTimeout = System.Threading.Timeout.Infinite;
                // If readBody already disconnected the stream, this call throws, and the
                // ObjectDisposedException or InvalidOperationException catch ends the chain
                // quietly.
                stream.BeginRead(state.Buffer, 0, 4, readHeaderCallback, state);
            }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex)
            {
                raiseLogEvent(string.Format("ERROR: [{0}] {1}", state.Stream.ToString(), ex.Message));
                processDisconnect(state.Stream);
            }
        }

        /// <summary>
        /// Loops until length bytes arrive. It returns null on timeout or end of stream, and then
        /// disconnects the client as well.
        /// </summary>
        private byte[] _readData(Stream stream, int length, int timeout)
        {
            int index = 0;
            byte[] data = new byte[length];
            // Where supported, the stream's own timeout bounds a single blocking Read.
            if (stream.CanTimeout) stream.ReadTimeout = timeout;

            // Elapsed time is checked only between reads. For example, with timeout 5000, a read
            // that finishes 5,001 ms after the start makes the next pass log, disconnect and
            // return null. Subtracting TickCount values stays correct across its wraparound in
            // unchecked arithmetic.
            int startTime = Environment.TickCount;
            // A length of 0 skips the loop and returns an empty array.
            while (length > index)
            {
                if (timeout != System.Threading.Timeout.Infinite && Environment.TickCount - startTime > timeout)
                {
                    raiseLogEvent(string.Format("ERROR: [{0}] Receive timeout occurred", stream.ToString()));
                    processDisconnect(stream);
                    return null;
                }

                int rlen = stream.Read(data, index, length - index);
                if (rlen < 1)
                {
                    processDisconnect(stream);
                    return null;
                }
                index += rlen;
            }

            return data;
        }

        private void readBody(Stream stream, int length)
        {
            try
            {
                // A negative or oversized length is logged and, as its body is not read, the client
                // is disconnected.
                if (length < 0 || length > MaxDataLength)
                {
                    raiseLogEvent(string.Format("ERROR: [{0}] This received data is over length limit. Len={1}", stream.ToString(), length));
                    processDisconnect(stream);
                    return;
                }
                // A null result means _readData has already disconnected the client, so nothing
                // more is done here.
                byte[] data = _readData(stream, length, Timeout);

                //沒字串非空，則轉換å‚數字串
                if(data == null) 
                {
                    return; 
                }

                if (DataReceived != null)
                {
                    // Handler exceptions are swallowed, so a throwing subscriber does not end the
                    // read chain.
                    try { DataReceived(this, stream, data); }
                    catch { }
                }
                
            }
            catch (ThreadAbortException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex)
            {
                raiseLogEvent(string.Format("ERROR: [{0}] {1}", stream.ToString(), ex.Message));
                processDisconnect(stream);
            }
        }

        /// <summary>
        /// Public wrapper around _readData with no time limit by default; every failure returns
        /// null, and only the general-exception path logs and disconnects.
        /// </summary>
        public byte[] ReadData(Stream stream, int length, int timeout = System.Threading.Timeout.Infinite)
        {
            try
            {
                return _readData(stream, length, timeout);
            }
            catch (ThreadAbortException) { }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            catch (Exception ex)
            {
                raiseLogEvent(string.Format("ERROR: [{0}] {1}", stream.ToString(), ex.Message));
                processDisconnect(stream);
            }
            return null;
        }

        void processDisconnect(Stream stream)
        {
            try
            {
                if (stream != null) //處理斷線事件
                {
                    lock (m_PipeStreamList)
                    {
                        // Disconnected is raised before Close, so handlers get the stream while it
                        // is still open.
                        m_PipeStreamList.Remove(stream);
                    }

                    try
                    {
                        if (Disconnected != null)
                        {
                            Disconnected(this, stream);
                        }
                        stream.Close();
                    }
                    catch { }
                }
            }
            catch { }
        }

        void processDisconnectAll()
        {
            try
            {
                lock (m_PipeStreamList)
                {
                    // Open and Close have already closed every stream before calling this, so
                    // handlers here receive closed streams.
                    foreach (var stream in m_PipeStreamList)
                    {
                        try
                        {
                            if (Disconnected != null)
                            {
                                Disconnected(this, stream);
                            }
                            stream.Close();
                        }
                        catch { }
                    }
                    // The list is cleared inside the same lock, so no new client is lost between
                    // the loop and the clear.
                    m_PipeStreamList.Clear();
                }
                
            }
            catch { }
        }

        void raiseLogEvent(string log)
        {
            if (LogEvent != null)
            {
                LogEvent(this, log);
            }
        }

        void raiseLogEvent(Exception ex)
        {
            if (LogEvent != null)
            {
                LogEvent(this, "EXCEPTION: " + ex.ToString());
            }
        }

        //--------------------------------------------
        //    Delegate
        //--------------------------------------------
        public delegate void DataReceivedHandler(PipeServer server, Stream stream, byte[] data);
        public delegate void ConnectionChangedHandler(PipeServer server, Stream stream);
        public delegate void LogEventHandler(PipeServer server, string log);
    }
}
