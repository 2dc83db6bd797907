namespace Main
{
    /// <summary>
    /// Exit codes of the program (the same values as the App.Exit* constants).
    /// </summary>
    public static class AppExitCode
    {
        public const int DbLoadError = App.ExitCannotLoadDb;
    }
}
