/*
 * Bit-flag edit kinds: each nonzero value is a distinct bit, so kinds can be combined with bitwise
 * OR.
 */
using System;

namespace DataStructure.History
{
    [Flags]
    public enum EditType
    {
        None = 0,
        First = 1,
        Add = 2,
        Change = 4,
        Delete = 8,
    }
}
