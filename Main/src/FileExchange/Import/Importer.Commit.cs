using System.Linq;
using System.Threading.Tasks;
using DataStructure;
using DataStructure.EditLock;
using UiSupporting;
using UiSupporting.DataGrid;

namespace Main.FileExchange.Import
{
    /// <summary>
    /// The window side of the importer: the preview records and the commit.
    /// </summary>
    public partial class Importer : System.IDisposable
    {
        public Importer(UiGlobal uiGlobal, IDatabase db)
            : this(db)
        {
        }

        /// <summary>
        /// The added and updated records, for the preview.
        /// </summary>
        public ViewRootRecord[] GetViewRecords()
        {
            return _addingRecords.Concat(_updatingRecords).Select(record => new ViewRootRecord(record)).ToArray();
        }

        /// <summary>
        /// Writes the records in one transaction. Returns null on success, otherwise the error.
        /// </summary>
        public async Task<EditingResult> CommitAsync()
        {
            var lockResult = await _db.EditLockAsync(_table.Id);
            if (!lockResult.IsSuccess)
                return EditingResult.ServerLockError(lockResult);
            EditLockNo = lockResult.LockNo;

            ITransaction transaction;
            using (_db.BeginAccessLock())
            {
                transaction = _db.CreateTransaction(EditLockNo);
                AddTo(transaction);

                var check = EditingResult.CheckTransaction(transaction);
                if (!check.IsSuccess)
                {
                    ClearLock();
                    return check;
                }
            }

            var result = await _db.CommitAsync(transaction);
            EditLockNo = EditLockNo.Empty;
            return result < 0 ? EditingResult.CommitError(transaction) : null;
        }

        public void ClearLock()
        {
            if (EditLockNo.IsEmpty)
                return;
            _db.EditUnlockAsync(EditLockNo);
            EditLockNo = EditLockNo.Empty;
        }

        public void Dispose()
        {
            ClearLock();
        }
    }
}
