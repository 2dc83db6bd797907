/*
 * Internal band contract that adds to IBand a query for the maximum field id.
 */
namespace DataStructure.Impl
{
    interface IImplBand : IBand
    {
        int GetMaxFieldId();
    }
}
