/*
 * Holds a shared minimum interval, in hours, between version checks.
 */
namespace WebApiCommon.VerInfo
{
    public static class VerInfoProperties
    {
        /// <summary>
        /// Declared static readonly rather than const, so assemblies that use it read the value at
        /// run time instead of compiling it in.
        /// </summary>
        public static readonly int VerCheckMinIntervalHours = 12;
    }
}
