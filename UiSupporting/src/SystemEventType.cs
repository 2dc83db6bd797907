/*
 * System events told apart by the UI: device arrival and network availability changes.
 */
namespace UiSupporting
{
    public enum SystemEventType
    {
        DeviceArrival,
        NetworkAvailable,
        NetworkUnavailable
    }
}
