/*
 * Eleven comparison operators for filters, numbered 1 through 11, so no member has the default
 * value zero.
 */
namespace DataStructure.Filter
{
    public enum FilterOperator
    {
        Equals = 1,
        NotEquals = 2,
        Contains = 3,
        NotContains = 4,
        StartsWith = 5,
        EndsWith = 6,
        GreaterThan = 7,
        GreaterEqual = 8,
        LessThan = 9,
        LessEqual = 10,
        Range = 11,
    }
}
