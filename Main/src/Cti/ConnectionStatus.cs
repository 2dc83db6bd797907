/*
 * Two-state connection flag: connected or disconnected.
 */
using CommonData;

namespace Main.Cti
{
    public enum ConnectionStatus
    {
        Connect, Disconnect
    }
}
