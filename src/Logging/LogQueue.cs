/*
 * Moves log writes onto a background thread. Log stamps each entry with the current time and
 * enqueues it along with the callback that will write it. The thread started by Initialize drains
 * the queue every 10 milliseconds and calls each callback with the timestamped text and the
 * exception. Logger must be assigned before Initialize, because the worker writes its start and
 * stop lines and any callback failures through it. Terminate sets the stop flag and waits up to
 * one second for the worker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using log4net;
using System.Threading;

namespace Calmefen.Common.Logging
{
    public class LogQueue
    {
        public delegate void LogFuction(object obj, Exception ex);

        public ILog Logger { get { return m_Logger; } set { m_Logger = value; } }

        private Queue<_Log> m_Queue = new Queue<_Log>();

        private Thread m_Thread = null;
        private bool m_ThreadStop = false;
        private bool m_Initialized = false;

        private ILog m_Logger = null;

        /// <summary>
        /// Does nothing while already initialized; after Terminate it starts a new worker thread.
        /// </summary>
        public void Initialize()
        {
            if (m_Initialized == true) return;


            m_Initialized = true;
            m_ThreadStop = false;

            m_Thread = new Thread(this.doWork);
            // A background thread, so it does not keep the process alive if Terminate is never
            // called.
            m_Thread.IsBackground = true;
            m_Thread.Start();

        }

        public void Terminate()
        {
            m_ThreadStop = true;

            if (m_Thread != null)
            {
                // Join gives up after one second, and m_Initialized is reset even if the thread is
                // still running.
                m_Thread.Join(1000);
            }

            m_Initialized = false;
        }


        /// <summary>
        /// May be called from any thread and before Initialize; entries wait in the queue until the
        /// worker runs. The recorded time is the time of the call, not of the write.
        /// </summary>
        public void Log(LogFuction function, string text, Exception e)
        {
            var log = new _Log()
            {
                LogTime = DateTime.Now,
                LogMessage = text,
                Ex = e,
                Function = function
            };


            lock (m_Queue)
            {
                m_Queue.Enqueue(log);
            }
        }


        private class _Log
        {
            public DateTime LogTime;
            public string LogMessage = "";
            public Exception Ex = null;
            public LogFuction Function = null;

            public bool IsXml = false;
            public string XmlMessage = "";
        }

        private void doWork()
        {
            m_Logger.Info("Logger Started... --------------------------------------------");

            _Log log;

            while (!m_ThreadStop)
            {

                try
                {
                    while (true)
                    {
                        lock (m_Queue)
                        {
                            // The lock is held only to dequeue, so callbacks run outside it and a
                            // slow write does not block callers of Log.
                            if (m_Queue.Count < 1) break;

                            log = m_Queue.Dequeue();
                        }

                        if (log.IsXml)
                        {
                            log.Function(log.LogTime.ToString("MM-dd HH:mm:ss.ffff ") + log.LogMessage + "\r\n" + this.Beautify(log.XmlMessage), log.Ex);
                        }
                        else
                        {
                            log.Function(log.LogTime.ToString("MM-dd HH:mm:ss.ffff ") + log.LogMessage, log.Ex);
                        }

                    }
                }
                catch (Exception ex)
                {
                    // An exception from a callback, including a null Function, is logged here.
                    // That entry was already dequeued and is not retried, and draining resumes
                    // after the sleep.
                    m_Logger.Error("Logger Error", ex);
                }

                // Each pass empties the queue before sleeping, so the stop flag is checked only
                // between passes; entries enqueued after the last pass stay unwritten.
                Thread.Sleep(10);
            }

            m_Logger.Info("Logger Stopped.-----------------------------------------------");
        }

        /// <summary>
        /// Reformats XML with two-space indentation and no declaration; text that does not parse is
        /// returned unchanged.
        /// </summary>
        private string Beautify(string xmlString)
        {
            try
            {
                var document = new System.Xml.XmlDocument();
                document.LoadXml(xmlString);

                var stringBuilder = new StringBuilder();
                var settings = new System.Xml.XmlWriterSettings();

                settings.Indent = true;
                settings.IndentChars = "  ";
                settings.NewLineChars = Environment.NewLine;
                settings.NewLineHandling = System.Xml.NewLineHandling.Replace;
                settings.OmitXmlDeclaration = true;

                using (var xmlWriter = System.Xml.XmlWriter.Create(stringBuilder, settings))
                {
                    document.Save(xmlWriter);
                }

                return stringBuilder.ToString();
            }
            catch
            {
                return xmlString;
            }
        }
    }
}
