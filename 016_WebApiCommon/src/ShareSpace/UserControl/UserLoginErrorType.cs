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
    }
}
