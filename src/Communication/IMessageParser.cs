using System.Collections.Generic;

namespace Calmefen.Common.Communication
{
    /// <summary>
    /// Splits an incoming binary message into frames; the parsed frames come back through the
    /// result out parameter.
    /// </summary>
    public interface IMessageParser
    {
        /// <summary>
        /// 들어온 Binary Message를 Frame 단위로 구분하여, object로 리턴한다.
        /// </summary>
        /// <param name="message">들어 온 Binary Message byte 배열</param>
        /// <param name="result">Frame단위로 구분되어진 List.</param>
        int Parse(byte[] message, out object result);
    }
}
