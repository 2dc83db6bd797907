/*
 * Internal schema contract that adds to ISchema a query for the maximum band id.
 */
namespace DataStructure.Impl
{
    interface IImplSchema : ISchema
    {
        int GetMaxBandId();
    }
}
