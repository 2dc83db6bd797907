/*
 * Read-only parameter set made of an index, a field id and a multi-value flag.
 */
namespace DataStructure.Impl.RecordAccess
{
    interface IMultistageRecordTraverserParam
    {
        int Index { get; }
        FieldId FieldId { get; }
        bool IsMultiValue { get; }
    }
}
