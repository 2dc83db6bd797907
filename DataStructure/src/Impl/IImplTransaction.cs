/*
 * Internal transaction contract with a mutable-data check and a setter that takes auto-number info
 * as raw bytes.
 */
namespace DataStructure.Impl
{
    internal interface IImplTransaction : ITransaction
    {
        // 可変データを含む？
        bool HasMutableData();
        void SetAutoNumberInfo(byte[] bytes);
    }
}
