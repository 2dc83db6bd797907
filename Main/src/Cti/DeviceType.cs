/*
 * Device connection kinds: COM or SIP.
 */
using CommonData;
using DataStructure;
using UiSupporting;

namespace Main.Cti
{
    public enum DeviceType
    {
        Com,
        Sip,
    }
}
