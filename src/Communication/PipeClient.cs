/*
 * Connects as a client to a named pipe on the local machine and exchanges frames made of a 4-byte
 * Int32 body length followed by the body. Open starts a background worker thread that connects,
 * raises Connected, then reads one header and its body at a time, raising DataReceived. When a
 * read or connect fails it calls processDisconnect, and the loop connects again. SendData writes
 * frames from the caller's thread on the same stream, so it returns false until the worker has
 * connected. The worker and the callers share IsConnected and m_PipeStream, and processDisconnect
 * clears the flag and raises Disconnected once per connection.
 */
using System;
using System.IO.Pipes;
using System.IO;
using System.Threading;

namespace Calmefen.Common.Communication
{
    /// <summary>
    /// Defines a client for a named-pipe client.
    /// Read/write is based on async.
    /// Data frame = HEADER(4 bytes) + BODY(variable length)
    ///  HEADER: Body length
    /// </summary>
    public class PipeClient
    {
        public string PipeName { get; set; }

        /// <summary>
        /// Milliseconds; used as the write timeout, the body read timeout and the wait between
        /// connect attempts.
        /// </summary>
        public int Timeout { get; set; }

        public bool IsConnected { get; private set; }

        /// <summary>
        /// Largest body length accepted; the default 524288000 is 500 * 1024 * 1024 bytes.
        /// </summary>
        public int MaxDataLength { get; set; }

        private NamedPipeClientStream m_PipeStream;
        private Thread m_Thread;

        /// <summary>
        /// Constructor
        /// </summary>
        public PipeClient()
        {
            PipeName = "_lms_app";
            Timeout = 5000;
            MaxDataLength = 524288000;
            IsConnected = false;
        }

        public void Open()
        {
            // The old worker is aborted and its stream closed before the new one starts, so the
            // client keeps one reader.
            if (m_Thread != null) m_Thread.Abort();
            if (m_PipeStream != null) m_PipeStream.Close();
            IsConnected = false;

            m_Thread = new Thread(DoWork);
            // A background thread does not keep the process alive.
            m_Thread.IsBackground = true;
            m_Thread.Start();

            raiseLogEvent(string.Format("Try Connect..., Pipe={0}", PipeName));
        }

        public void Close()
        {
            if (m_Thread != null) m_Thread.Abort();
            if (m_PipeStream != null) m_PipeStream.Close();

            // Runs while IsConnected may still be true, so Disconnected is raised for an open
            // connection, receiving the stream already closed above.
            processDisconnect();

            m_Thread = null;
            m_PipeStream = null;
            IsConnected = false;
            raiseLogEvent("Closed");
        }

        public bool SendData(byte[] data)
        {
            // The 4-byte length header is written before the bytes, as the reader expects.
            return _SendData(data, data.Length);
        }

        private bool _SendData(byte[] data, int length)
        {
            bool result = false;

            if (m_PipeStream != null)
            {
                try
                {
                    Stream stream = m_PipeStream;
                    if (stream.CanTimeout) stream.WriteTimeout = Timeout;
                    // The header is the Int32 length in BitConverter order, little-endian on
                    // common hosts; the reader decodes it the same way.
                    stream.Write(BitConverter.GetBytes(length), 0, 4);
                    stream.Write(data, 0, length);

                    result = true;
                }
                catch (Exception ex)
                {
                    raiseLogEvent("ERROR: " + ex.Message);
                    // Closing the stream here makes the worker's pending read fail, and its loop
                    // then connects again.
                    processDisconnect();
                }
            }

            return result;
        }

        #region Private Methods        
        private void DoWork()
        {
            byte[] data = new byte[4];

            while (true)
            {
                if (!IsConnected)
                {
                    try
                    {
                        // The pipe is opened on the local machine (".") for reading and writing;
                        // Connect with no timeout blocks until the server end exists.
                        m_PipeStream = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.Asynchronous);

                        m_PipeStream.Connect();
                        IsConnected = true;
                        try
                        {
                            // Handler exceptions are swallowed so that a subscriber cannot stop
                            // the worker.
                            if (Connected != null)
                                Connected(m_PipeStream);
                        }
                        catch { }
                        // continue checks IsConnected again and goes on to read the first header.
                        continue;
                    }
                    catch (ThreadAbortException)
                    {
                        // The runtime rethrows ThreadAbortException at the end of this catch, so
                        // an Abort from Open or Close still ends the loop despite continue.
                        continue;
                    }
                    catch (Exception)
                    {
                        processDisconnect();
                        // An absent server is retried every Timeout milliseconds, 5 seconds by
                        // default.
                        Thread.Sleep(Timeout);
                        continue;
                    }
                }

                try
                {
                    Stream stream = m_PipeStream;
                    // The header read waits with no limit, since the next frame may come at any
                    // time.
                    if (stream.CanTimeout) stream.ReadTimeout = -1;
                    int count = stream.Read(data, 0, 4);

                    // All 4 header bytes must arrive in one Read; a shorter result, including 0 at
                    // end of stream, drops the connection and the loop connects again.
                    if (count < 4)
                    {
                        processDisconnect();
                        continue;
                    }
                    else if (count > 4)
                    {
                        raiseLogEvent("ERROR: This received data is over header length limit. Len=" + count);
                    }

                    int dataLength = BitConverter.ToInt32(data, 0);

                    // Blocks the worker until the whole body has arrived, so frames are handled
                    // strictly one after another.
                    readBody(stream, dataLength);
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

        private byte[] _readData(Stream stream, int length, int timeout)
        {
            int offset = 0;
            // The buffer starts at no more than 64 KiB and doubles as it fills, capped at length,
            // so the result is exactly length bytes: for 200000 it grows 65536, 131072, 200000. A
            // length of 0 returns an empty array without reading.
            byte[] data = new byte[Math.Min(length, 65536)];

            if (stream.CanTimeout) stream.ReadTimeout = timeout;

            // Elapsed time is checked only between reads, as a TickCount difference; an Infinite
            // timeout (-1) skips the check, while ReadTimeout bounds each single Read where the
            // stream supports it.
            int tick = Environment.TickCount;
            while (length > offset)
            {
                //Timeout check
                if (timeout != System.Threading.Timeout.Infinite && (Environment.TickCount - tick) > timeout)
                {
                    raiseLogEvent("ERROR: Receive timeout occurred");
                    processDisconnect();
                    return null;
                }

                if (offset == data.Length)
                    Array.Resize(ref data, (int)Math.Min((long)length, (long)data.Length * 2));

                int count = stream.Read(data, offset, data.Length - offset);

                // A zero-byte read means the other end closed.
                if (count < 1)
                {
                    processDisconnect();
                    return null;
                }

                offset += count;
            }

            return data;
        }

        private void readBody(Stream stream, int length)
        {
            try
            {
                // Negative or oversized lengths are logged and, as the body is not read, the
                // connection is dropped.
                if (length < 0 || length > MaxDataLength)
                {
                    raiseLogEvent(string.Format("ERROR: This received data is over length limit. Len={0}", length));
                    processDisconnect();
                    return;
                }

                byte[] data = _readData(stream, length, Timeout);

                // null means _readData has already handled the timeout or closed end and
                // disconnected, so the frame is dropped.
                if (data == null) return;

                try
                {
                    if (DataReceived != null)
                        DataReceived(data);
                }
                catch { }
            }
            catch (ThreadAbortException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception ex)
            {
                // Only exceptions other than thread abort, ObjectDisposedException and
                // InvalidOperationException are logged and drop the connection here.
                raiseLogEvent("ERROR: " + ex.Message);
                processDisconnect();
            }
        }

        /// <summary>
        /// Read a specified amount of data.
        /// </summary>
        /// <param name="stream">Target stream</param>
        /// <param name="length">Data length to receive.</param>
        /// <param name="timeout">Receive timeout.</param>
        /// <returns>If successful it will return data or it will reutrn null value.</returns>
        public byte[] ReadData(Stream stream, int length, int timeout = System.Threading.Timeout.Infinite)
        {
            // Reads an exact length from any stream; it changes that stream's ReadTimeout, and
            // exceptions are logged or ignored and give a null result.
            try
            {
                return _readData(stream, length, timeout);
            }
            catch (ThreadAbortException)
            {

            }
            catch (ObjectDisposedException)
            {
            }
            catch (InvalidOperationException)
            {
            }
            catch (Exception ex)
            {
                raiseLogEvent("ERROR: " + ex.Message);
                processDisconnect();
            }

            return null;
        }

        private void processDisconnect()
        {
            try
            {
                // Disconnected is raised only on the change from connected, so repeated calls
                // after one failure raise it once; the stream is closed on every call.
                if (IsConnected)
                {
                    IsConnected = false;

                    try
                    {
                        if (Disconnected != null)
                            Disconnected(m_PipeStream);
                    }
                    catch { }
                }

                if (m_PipeStream != null) m_PipeStream.Close();
            }
            catch { }
        }

        private void raiseLogEvent(string log)
        {
            if (this.LogEvent != null)
                this.LogEvent(log);
        }

        private void raiseLogEvent(Exception ex)
        {
            if (this.LogEvent != null)
                this.LogEvent("EXCEPTION: " + ex.ToString());
        }
        #endregion

        #region Public Events
        /// <summary>
        /// Data received.
        /// </summary>
        public event DataReceivedHandler DataReceived;

        /// <summary>
        /// Connect event.
        /// </summary>
        public event ConnectionChangedHandler Connected;

        /// <summary>
        /// Disconnect event.
        /// </summary>
        public event ConnectionChangedHandler Disconnected;

        /// <summary>
        /// Log event. 
        /// </summary>
        public event LogEventHandler LogEvent;
        #endregion

        #region Delegates
        /// <summary>
        /// DataReceived runs on the worker thread with an array of exactly the frame's body length.
        /// </summary>
        public delegate void DataReceivedHandler(byte[] data);
        /// <summary>
        /// Receives m_PipeStream; Connected runs on the worker thread, Disconnected on whichever
        /// thread noticed the loss or called Close.
        /// </summary>
        public delegate void ConnectionChangedHandler(Stream stream);
        public delegate void LogEventHandler(string log);
        #endregion
    }
}
