/*
 * Event-name string constants, each built at compile time by joining a type prefix to an action
 * name, plus two constants naming the properties that hold the function version and the event.
 */
namespace WebApiCommon.Db.Events
{
    public static class DbEventNames
    {
        public const string PropertyFuncVerName = "DbFuncVer";
        public const string PropertyEventName = "DbEvent";

        /// <summary>
        /// Each event constant below starts with EventTypeDb, so Commit evaluates to "Db.Commit"
        /// and ResetPass to "Db.ResetPass".
        /// </summary>
        public const string EventTypeDb = "Db.";
        public const string EventTypeCustom = "Custom.";

        public const string Commit = EventTypeDb + "Commit";
        public const string Setting = EventTypeDb + "Setting";

        public const string Restore = EventTypeDb + "Restore";
        public const string Delete = EventTypeDb + "Delete";

        public const string ChangePass = EventTypeDb + "ChangePass";

        public const string ResetPass = EventTypeDb + "ResetPass";

        public const string DeleteUser = EventTypeDb + "DeleteUser";
        public const string UpdateUser = EventTypeDb + "UpdateUser";
        public const string UpdatePermissions = EventTypeDb + "UpdatePermissions";
    }
}
