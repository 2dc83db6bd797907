/*
 * Success-or-failure wrapper for a SecureTerminal, where success means the terminal is non-null.
 */
namespace DataStructure.Net
{
    public class SecureTerminalResult
    {
        public SecureTerminal SecureTerminal { get; }

        public string ErrorMessage { get; }

        public bool IsSuccess => SecureTerminal != null;

        private SecureTerminalResult(SecureTerminal secureTerminal, string error)
        {
            SecureTerminal = secureTerminal;
            ErrorMessage = error;
            // A failure always has a message. With no terminal and an empty error, a default text
            // is used, so Success(null) also becomes a failure with that text.
            if (secureTerminal == null && string.IsNullOrEmpty(error))
            {
                ErrorMessage = "想定外の端末エラーです。";
            }
        }

        public static SecureTerminalResult Success(SecureTerminal secureTerminal)
        {
            return new SecureTerminalResult(secureTerminal, null);
        }

        public static SecureTerminalResult Fail(string error)
        {
            return new SecureTerminalResult(null, error);
        }
    }
}
