namespace Calmefen.Common.Communication
{
    /// <summary>
    /// 수신 데이터 처리를 위한 핸들러
    /// </summary>
    public delegate void DataReceivedHandler(string sourceAddress, byte[] data);

    /// <summary>
    /// 연결 상태 변경 알림을 위한 핸들러
    /// </summary>
    public delegate void ConnectionChangedHandler(string sourceAddress);

    /// <summary>
    /// 로그 전달을 위한 핸들러
    /// </summary>
    public delegate void LogEventHandler(string log);

    /// <summary>
    /// 무제한 바이트 데이터 송,수신 TCP 클라이언트,서버 
    /// </summary>
    public interface ITcpConnector
    {        
        #region [Event]
        /// <summary>
        /// 데이터 수신을 위한 이벤트
        /// 
        /// 서버 모드 시 어떠한 클라이언트든 데이터를 전달하면 호출됩니다.
        /// </summary>
        event DataReceivedHandler DataReceived;

        /// <summary>
        /// 접속 완료시에 호출됩니다.
        /// </summary>
        event ConnectionChangedHandler Connected;

        /// <summary>
        /// 접속 해제시에 호출됩니다.
        /// </summary>
        event ConnectionChangedHandler Disconnected;
        
        /// <summary>
        /// Raised with log text from the connector; handlers receive only the message string, no
        /// source address.
        /// </summary>
        event LogEventHandler LogEvent;

        #endregion

        #region [Property]

        /// <summary>
        /// IP 주소
        /// </summary>
        string IpAddress { get; set; }

        /// <summary>
        /// 포트 번호
        /// </summary>
        int PortNo { get; set; }

        /// <summary>
        /// 연결 타임 아웃(단위sec)
        /// </summary>
        int Timeout { get; set; }
        
        /// <summary>
        /// 증앙처리기에 연결된 최대 접속 수
        /// </summary>
        int MaxConnection { get; set; } 
       
        /// <summary>
        /// 전송 가능한 최대 데이터 길이
        /// </summary>
        int MaxDataLength { get; set; }
        
        /// <summary>
        /// 연결 상태
        /// </summary>
        bool IsConnected { get; }
        #endregion

        #region [Method]

        /// <summary>
        /// 중앙처리기 및 PLC에 접속합니다.
        /// </summary>
        void Open();

        /// <summary>
        /// 중앙처리기 및 PLC의 접속을 종료합니다.
        /// </summary>
        void Close();
        
        /// <summary>
        /// 데이터 송신(응답/발신)
        /// </summary>
        bool Send(byte[] data);
        
        /// <summary>
        /// 데이터 송신(발신 전용)
        /// </summary>
        bool Send(string destAddress, byte[] data);

        #endregion
    }
}
