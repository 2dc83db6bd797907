/*
 * Holds command names for reading function data and coupon definitions.
 */
namespace WebApiCommon
{
    using UtilitiesLib.Basic;

    public static class PrivateCommand
    {
        public const string FunctionData =         "FunctionData";
        public const string CouponDefinition =     "CouponDefinition";
    }
}
