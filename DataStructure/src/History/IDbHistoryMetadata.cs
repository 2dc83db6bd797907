/*
 * Settable metadata: a user as an int, a terminal name, and a time stored as UTC ticks.
 */
using WebApiCommon.License;

namespace DataStructure.History
{
    public interface IDbHistoryMetadata
    {
        int User { get; set; }
        TerminalNameInfo TerminalName { get; set; }
        long UtcTicks { get; set; }
    }
}
