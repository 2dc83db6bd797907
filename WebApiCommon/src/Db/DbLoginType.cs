/*
 * Distinguishes a normal login from a download login; zero means unknown.
 */
namespace WebApiCommon.Db
{
    public enum DbLoginType
    {
        Unknown = 0,
        Normal = 1,
        Download = 2,
    }
}
