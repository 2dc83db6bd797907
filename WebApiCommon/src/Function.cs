/*
 * Holds the names of functions that are chosen by hand, each kept as a lowercase identifier
 * string; the email change name uses an underscore.
 */
namespace WebApiCommon
{
    /// <summary>
    /// 手動で指定するfunction
    /// </summary>
    public static class Function
    {
        //--------------------------------------------------------------------------------

        public const string Import = "import";
        public const string Export = "export";
        public const string Print = "print";
        public const string Resident = "resident";
        public const string EmailChange = "email_change";
        
        //--------------------------------------------------------------------------------

    }

}
