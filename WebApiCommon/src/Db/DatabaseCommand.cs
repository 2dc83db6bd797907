/*
 * Collects the command names for login, locking, commit, data transfer and time queries, plus the
 * kinds of binary data operation.
 */
namespace WebApiCommon.Db
{
    public static class DatabaseCommand
    {
        public const string Login =     "Login";
        public const string Logout =    "Logout";

        public const string GetAccessBlobUri = "GetAccessBlobUri";
        public const string GetTopicInfo = "GetTopicInfo";
        public const string GetUploadUri = "GetUploadUri";

        public const string EditLock =   "EditLock";
        public const string EditUnlock =   "EditUnlock";
        public const string Commit =   "Commit";

        public const string AgeCheck =   "AgeCheck";

        public const string SendCustomData =    "SendCustomData";
        public const string SendShareSetting =  "SendShareSetting";
        public const string SetHistoryEnable =  "SetHistoryEnable";
        public const string OperateBinaryData = "OperateBinaryData";

        public const string GetNow = "GetNow";

    }

    /// <summary>
    /// Numbering starts at 1, so a default value of 0 matches no operation.
    /// </summary>
    public enum BinaryDataOperation
    {
        StoreData = 1,
        GetBlobName =    2,
    }
}
