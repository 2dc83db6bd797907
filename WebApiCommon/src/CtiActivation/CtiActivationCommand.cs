/*
 * Names the commands for code creation, reseller lookup and upkeep, and activation, and lists the
 * kinds of connection those commands can use.
 */
namespace WebApiCommon.CtiActivation
{
    public static class CtiActivationCommand
    {
        public const string CreateCodes = "CreateCodes";

        public const string FindResellerFromResellerKey = "FindResellerFromResellerKey";
        public const string GetResellerInfo = "GetResellerInfo";
        public const string AddResellerInfo = "AddResellerInfo";
        public const string UpdateResellerInfo = "UpdateResellerInfo";

        public const string Activate = "Activate";
    }

    /// <summary>
    /// Development is 99, well apart from the library value, with None as the zero default.
    /// </summary>
    public enum CtiConnectionType
    {
        None = 0,
        Lib = 1,
        Development = 99
    }
}
