/*
 * Application state exposed to the starter: its IStarter and a session-ending flag.
 */
namespace Brirarel
{
    public interface IApp
    {
        IStarter Starter { get; set; }
        bool IsSessionEnding { get; set; }
    }
}
