/*
 * Wraps a connector chosen by Mode, either a Client or a Server behind ITcpConnector. It copies
 * its own settings onto that connector and forwards the connector's four events to this object's
 * subscribers. Open rebuilds the connector each time, and both Send overloads pass straight
 * through to the current one.
 */
using System.Net.Sockets;
using System.Threading;

namespace Calmefen.Common.Communication
{    
    public class TcpConnector
    {
        //event
        public event DataReceivedHandler DataReceived;
        public event ConnectionChangedHandler Connected;
        public event ConnectionChangedHandler Disconnected;
        public event LogEventHandler LogEvent;
        
        //properity
        public eConnectionMode Mode { get; set; }
        public string IpAddress { get; set; }
        public int PortNo { get; set; }
        public int Timeout { get; set; }
        public int MaxConnection { get; set; }
        public int MaxDataLength { get; set; }
        /// <summary>
        /// The connector's live state; false before Open.
        /// </summary>
        public bool IsConnected { get { return _connector != null && _connector.IsConnected; } }

        /// <summary>
        /// Set only in Open; Send uses it directly, so Open must run before any Send.
        /// </summary>
        ITcpConnector _connector;

        public TcpConnector()
        {
            Timeout = 5000;
            MaxDataLength = 500 * 1024 * 1024;
            MaxConnection = 50;
        }

        public void Open()
        {
            //建立連線
            // Each call makes a new connector after closing the previous one.
            Close();
            // Any Mode other than Client yields a Server.
            if (Mode == eConnectionMode.Client)
            {
                _connector = new Client();
            }
            else
            {
                _connector = new Server();
            }

            // Settings are copied once here, so later changes to these properties take effect only
            // at the next Open.
            _connector.IpAddress = IpAddress;
            _connector.PortNo = PortNo;
            _connector.Timeout = Timeout;
            _connector.MaxConnection = MaxConnection;
            _connector.MaxDataLength = MaxDataLength;

            //綁定事件
            _connector.DataReceived += new DataReceivedHandler(_connector_DataReceived);
            _connector.Connected += new ConnectionChangedHandler(_connector_Connected);
            _connector.Disconnected += new ConnectionChangedHandler(_connector_Disconnected);
            _connector.LogEvent += new LogEventHandler(_connector_LogEvent);

            // Handlers are bound before Open, so events raised while opening reach this object's
            // subscribers.
            _connector.Open();
        }

        private void _connector_LogEvent(string log)
        {
            if(LogEvent != null)
            {
                LogEvent(log);
            }
        }

        private void _connector_Disconnected(string sourceAddress)
        {
            if(Disconnected != null)
            {
                Disconnected(sourceAddress);
            }
        }

        private void _connector_Connected(string sourceAddress)
        {
            if(Connected != null)
            {
                Connected(sourceAddress);
            }
        }

        private void _connector_DataReceived(string sourceAddress, byte[] data)
        {
            //傳é€æŽ¥æ”¶åˆ°çš„訊æ¯è³‡æ–™
            if (DataReceived != null)
            {
                DataReceived(sourceAddress, data);
            }
        }

        public void Close()
        {
            // The reference is kept after closing, so IsConnected and Send still reach the closed
            // connector until the next Open.
            if (_connector != null) { _connector.Close(); }
        }

        public bool Send(byte[] data)
        {
            return _connector.Send(data);
        }

        public bool Send(string destAddress, byte[] data)
        {
            return _connector.Send(destAddress, data);
        }
    }
}
