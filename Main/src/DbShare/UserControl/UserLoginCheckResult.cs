/*
 * Result of a user login check; failure and cancel share one value.
 */
namespace Main.DbShare.UserControl
{
    public enum UserLoginCheckResult
    {
        Success,
        FailOrCancel,
        DbDeleted
    }
}
