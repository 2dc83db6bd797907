/*
 * Holds the news command string; UpdateInfo is the lowercase literal "update".
 */
namespace WebApiCommon.News
{
    public static class NewsCommand
    {
        public const string UpdateInfo = "update";
    }
}
