/*
 * Contracts for editable content: report uncommitted data, react to losing the edit lock, and
 * commit asynchronously.
 */
using System.Threading.Tasks;

namespace UiSupporting
{
    public interface IDataEditable
    {
        bool HasDataToCommit();
        void LostEditLock();
    }

    public interface IDataCommittable : IDataEditable
    {
        Task<EditingResult> CommitDataAsync();
    }
}
