namespace WebApiCommon.ShareSpace.UserControl
{
    /// <summary>
    /// Says which login field failed; Other is zero, the default.
    /// </summary>
    public enum UserLoginErrorType
    {
        Other = 0,
        UserId = 1,
        UserPass = 2,

        /// <summary>
        /// Set by the client only: an automatic login had an id and no pass, so the login window is
        /// shown without pointing at a field.
        /// </summary>
        AutoLoginCheck = 3,
    }
}
