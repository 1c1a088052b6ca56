namespace Calmefen.Common.Communication
{
    /// <summary>
    /// 클라이언트/서버 모드의 종류
    /// </summary>
    public enum eConnectionMode
    {
        /// <summary>
        /// Client mode connects out to IpAddress and PortNo; server mode accepts connections from
        /// other hosts.
        /// </summary>
        Client,
        Server
    }
}
