/*
 * Declares bit/word kinds for devices and units, and two Mitsubishi protocol frame types.
 */
namespace Calmefen.Common.Communication.PLC
{
    public enum eDeviceType
    {
        Bit,
        Word
    }

    public enum eUnitType
    {
        Bit,
        Word
    }

    public enum eProtocolType
    {
        Mitsubishi_3E,
        Mitsubishi_4E
    }
}
