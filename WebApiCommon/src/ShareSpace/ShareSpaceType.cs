/*
 * Share space kinds with Japanese labels: Invalid is 0, Free 10, Paid 20.
 */
using CommonData;

namespace WebApiCommon.ShareSpace
{
    public enum ShareSpaceType
    {
        [Name("無効")]
        Invalid = 0,
        [Name("無料スペース")]
        Free = 10,
        [Name("有料スペース")]
        Paid = 20,
    }
}
