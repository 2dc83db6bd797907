/*
 * Supplies today's date and the current time through an interface, so callers can use any clock
 * implementation.
 */
using System;

namespace DataStructure.Impl
{
    public interface INowGetter
    {
        DateTime GetToday();
        DateTime GetNow();
    }
}
