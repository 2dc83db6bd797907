using CommonData;

namespace UtilitiesLib.Net
{
    /// <summary>
    /// Browser choices; each Name attribute holds the display text shown for that choice.
    /// </summary>
    public enum BrowserType
    {
        /// <summary>
        /// No browser chosen yet (for example, when none or several are running at first use).
        /// </summary>
        [Name("未設定")]
        NotSet = -1,
        [Name("Windows既定のブラウザ")]
        OsStandard ,
        [Name("Microsoft Edge")]
        Edge,
        [Name("Google Chrome")]
        Chrome,
        [Name("Firefox")]
        Firefox,
        [Name("Opera")]
        Opera,
        [Name("カスタム")]
        Custom
    }
}
