using CommonData;

namespace UtilitiesLib.Net
{
    /// <summary>
    /// Browser choices; each Name attribute holds the display text shown for that choice.
    /// </summary>
    public enum BrowserType
    {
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
