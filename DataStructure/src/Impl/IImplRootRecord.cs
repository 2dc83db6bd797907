/*
 * Internal root record contract that adds setters for the record's id, age and editor.
 */
namespace DataStructure.Impl
{
    internal interface IImplRootRecord : IRootRecord
    {
        void SetId(RecordId id);
        void SetAge(long age);
        void SetEditor(EditUser editUser);
    }
}
