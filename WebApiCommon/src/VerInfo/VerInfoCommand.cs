/*
 * Holds the two version-info command literals, "get" and "update".
 */
namespace WebApiCommon.VerInfo
{
    public static class VerInfoCommand
    {
        public const string GetVer = "get";
        public const string UpdateVer = "update";
    }
}
