/*
 * Pairs each event page's name with its number.
 */
namespace WebApiCommon
{
    public static class EventPage
    {
        public const string FirstUseName = "first";
        public const int FirstUseNo = 1;

        public const string ProUpgradeName = "upgrade";
        public const int ProUpgradeNo = 2;
    }
}
