using System;

namespace Cti.Com
{
    /// <summary>
    /// Flags, so Tel1 | Tel2 gives 3 and means both ports.
    /// </summary>
    [Flags]
    public enum TelPort
    {
        None = 0,
        Tel1 = 1,
        Tel2 = 2
    }
}
