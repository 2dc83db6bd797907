/*
 * Window manager that opens the value-list management window after a permission check and keeps at
 * most one instance: a later request activates the existing window, and its Closed handler clears
 * the field so the next request creates a new one. It holds no data, so the edit-manager members
 * report nothing to commit and return an already-completed success; CloseAll closes the window
 * only if one is open.
 */
using Main.Data;
using System.Threading.Tasks;
using DataStructure.Permissions;
using UiSupporting;
using UiSupporting.Managers;

namespace Main.ValueList
{
    /// <summary>
    /// FFW015: 値リスト管理のウィンドウマネージャです。
    /// </summary>
    public class ValueListWindowManager : IUiEditManager
    {
        private readonly UiGlobal _uiGlobal;

        // ウィンドウ

        private ValueListManagementWindow _managementWindow;

        // ファサードプロパティ

        private DbPermissionsHolder DbPermissions => _uiGlobal.DbPermissions;

        public ValueListWindowManager(UiGlobal uiGlobal)
        {
            _uiGlobal = uiGlobal;
        }

        public void OpenManager()
        {
            if (!DbPermissions.CanManageValueList())
            {
                _uiGlobal.ShowNotPermittedMessage("値リスト管理");
                return;
            }
            if (_managementWindow == null)
            {
                _managementWindow = new ValueListManagementWindow(_uiGlobal);
                _managementWindow.Closed += delegate
                {
                    _managementWindow = null;
                };
                _managementWindow.Show();
            }
            else
                _managementWindow.Activate();
        }

        // IUiEditManager メンバ

        // データ操作なし

        public bool HasDataToCommit() => false;

        public void LostEditLock() { }

        public Task<EditingResult> CommitDataAsync() => Task.FromResult(EditingResult.Success());

        // IUiManager メンバ

        public void CloseAll() => _managementWindow?.Close();
    }
}
