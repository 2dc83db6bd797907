/*
 * Updater contract with set, unset and apply operations, each taking a root record.
 */
namespace DataStructure.Impl.RecordAccess
{
    interface IMultistageRecordUpdater
    {
        void Set(IRootRecord record);
        void Unset(IRootRecord record);
        void Apply(IRootRecord record);
    }
}
