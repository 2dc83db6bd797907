/*
 * Holds the help command name used to send error information.
 */
namespace WebApiCommon.Help
{
    public static class HelpCommand
    {
        public const string SendErrorInfo = "SendErrorInfo";
    }
}
