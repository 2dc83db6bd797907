/*
 * Edits one value list, either a new one or an existing one, in a modal window. The first user
 * change requests a database edit lock through BeginEdit. Until that lock is granted the status is
 * Locking; if the request fails, the controls are reverted. OK validates the controls into a
 * ValueListData, builds a transaction and checks it, then closes the window. After that it commits
 * under the lock and raises Committed. Closing without OK while a lock is pending or held asks
 * whether to save. WindowClosed then releases the lock. Database data-change callbacks reload the
 * controls, or close the window once the list is deleted.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataStructure;
using DataStructure.EditLock;
using DataStructure.Util;
using UiSupporting;
using UiSupporting.UiUtilities;
using UtilitiesLib.Basic;

namespace Main.ValueList;

public partial class ValueListEditorWindow : Window
{
    private readonly string _orgTitle;
    private readonly UiGlobal _uiGlobal;
    private readonly ValueListId _valueListId;
    /// <summary>
    /// Null for a new list; for an existing list it is loaded once in the constructor and read
    /// later for its Data, Age and IsDeleted.
    /// </summary>
    private readonly IValueList? _valueList;
    /// <summary>
    /// Set only after validation and the transaction check pass, so that WindowClosing skips the
    /// save prompt and WindowClosed leaves the lock to the commit.
    /// </summary>
    private bool _isOk;

    private IDatabase Db => _uiGlobal.Db;

    /// <summary>
    /// An empty id is how a new list is represented, both here and in CreateTransaction.
    /// </summary>
    private bool IsNew => _valueListId.IsEmpty;

    public ValueListEditorWindow(UiGlobal uiGlobal, ValueListId valueListId,
        DataType initDataType = default)
    {
        InitializeComponent();
        _orgTitle = Title;
        _uiGlobal = uiGlobal;
        _valueListId = valueListId;
        // A new list starts with a generated unused name and the caller's data type.
        // UpdateControls is guarded, so filling the controls here does not start an edit.
        if (IsNew)
        {
            Title = _orgTitle + "（新規）";
            var data = ValueListData.Create(GetDefaultName(), initDataType);
            UpdateControls(data);
            Loaded += WindowLoaded;
        }
        else
        {
            using (Db.BeginAccessLock())
            {
                _valueList = Db.GetValueList(valueListId);
            }
        }

        OkButton.Click += (_, _) => OkProcess();
        Closing += WindowClosing;
        Closed += WindowClosed;
        NameTextBox.TextChanged += (_, _) => _changedBlock.Run(ChangedHander);
        TextRadioButton.Checked += (_, _) => _changedBlock.Run(ChangedHander);
        NumberRadioButton.Checked += (_, _) => _changedBlock.Run(ChangedHander);
        ListTextBox.TextChanged += (_, _) => _changedBlock.Run(ChangedHander);
        _uiGlobal.RegisterDataChanged(this, UpdateUi);
    }

    /// <summary>
    /// Initialised with an empty handler so that OkProcess can raise it without a null check.
    /// </summary>
    public event EventHandler<ValueListCommittedEventArgs> Committed = (_, _) => { };

    /// <summary>
    /// Tracks the edit-lock lifecycle (NoEdit, Locking, Locked, Commiting) and the lock number that
    /// is used for the commit or the unlock.
    /// </summary>
    private readonly EditInfo _editInfo = new();
    /// <summary>
    /// Lets code-driven control updates run inside Guard() without triggering ChangedHander, so
    /// reloading the controls never requests a lock.
    /// </summary>
    private readonly NonReentrantBlock _changedBlock = new();

    private void WindowLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes at once so the name is selected and focused only on the first load.
        Loaded -= WindowLoaded;
        NameTextBox.SelectAll();
        Keyboard.Focus(NameTextBox);
    }

    private string GetDefaultName()
    {
        using var dummy = Db.BeginAccessLock();
        var names = new HashSet<string>(Db.GetValueListNames());
        // Tries the prefix with 1, 2, 3 and so on. If the prefix with 1 and 2 is taken, it returns
        // the prefix with 3. The set is finite, so the loop ends.
        for (var i = 1; true; i++)
        {
            var name = "リスト" + i;
            if (!names.Contains(name)) return name;
        }
    }

    private void UpdateUi(long lastAge)
    {
        if (!IsNew)
        {
            // A deleted list can no longer be edited, so the window closes. A newer Age means
            // another change landed, and the controls are reloaded, which discards any unsaved
            // text.
            if (_valueList!.IsDeleted) { Close(); return; }
            if (lastAge < _valueList.Age) ResetControls();
        }
    }

    private void UpdateControls(ValueListData data)
    {
        using var dummy = _changedBlock.Guard();
        NameTextBox.Text = data.Name;
        TextRadioButton.IsChecked = data.DataType == DataType.ShortText;
        NumberRadioButton.IsChecked = data.DataType == DataType.Number;
        // Values is an untyped array (strings or doubles), so each element is shown as its
        // ToString, one per line.
        ListTextBox.Text = string.Join("\n", data.Values.Cast<object>().Select(obj => obj.ToString()));
    }

    /// <summary>
    /// Fills data from the controls and returns an error message, or null when valid. The type is
    /// ShortText unless the Number button is checked.
    /// </summary>
    private string? GetValueListData(ValueListData data)
    {
        data.Name = NameTextBox.Text;
        if (string.IsNullOrEmpty(data.Name)) return "名前を指定して下さい。";
        data.DataType = DataType.ShortText;
        if (NumberRadioButton.IsChecked.GetValueOrDefault()) data.DataType = DataType.Number;
        switch (data.DataType)
        {
            case DataType.ShortText:
                data.Values = GetStrings(ListTextBox.Text);
                break;
            case DataType.Number:
                data.Values = GetDoubles(ListTextBox.Text);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // When every line was blank, a duplicate or unparsable, the cleaned (empty) result is
        // written back to the controls before the error is reported.
        if (data.Values!.Length == 0) { UpdateControls(data); return "有効な内容がありません。"; }
        return null;
    }

    /// <summary>
    /// Splits on '\n'; Trim also removes a trailing '\r'. Blank lines and repeats are dropped,
    /// keeping first-occurrence order: "a\n b\n\na" gives ["a", "b"].
    /// </summary>
    private static string[] GetStrings(string text)
    {
        if (string.IsNullOrEmpty(text)) return ConstData.EmptyStrings;
        var values = new List<string>();
        var hash = new HashSet<string>();
        foreach (var lineText in text.Split('\n'))
        {
            var s = lineText.Trim();
            if (s.Length == 0 || hash.Contains(s)) continue;
            hash.Add(s);
            values.Add(s);
        }

        return values.ToArray();
    }

    /// <summary>
    /// Lines that DataUtility.Convert cannot parse are skipped silently. Duplicates are compared as
    /// parsed numbers rather than as text.
    /// </summary>
    private static double[] GetDoubles(string text)
    {
        if (string.IsNullOrEmpty(text)) return ConstData.EmptyDoubles;
        var values = new List<double>();
        var hash = new HashSet<double>();
        foreach (var lineText in text.Split('\n'))
        {
            var s = lineText.Trim();
            if (s.Length == 0) continue;
            if (!DataUtility.Convert(s, out double x)) continue;
            if (hash.Contains(x)) continue;
            hash.Add(x);
            values.Add(x);
        }

        return values.ToArray();
    }

    private void ResetControls()
    {
        // A new list has no stored data to revert to, so only the value text is cleared and the
        // name stays.
        if (IsNew)
        {
            using (_changedBlock.Guard()) { ListTextBox.Clear(); }
        }
        else
        {
            UpdateControls(_valueList!.Data);
        }
    }

    /// <summary>
    /// Keeps the user's change only if an edit lock is requested or already held. Otherwise the
    /// change is undone by reloading the controls.
    /// </summary>
    private void ChangedHander()
    {
        if (BeginEdit()) return;
        ResetControls();
    }

    private bool BeginEdit()
    {
        switch (_editInfo.Status)
        {
            case EditStatus.NoEdit:
                // A null task means the lock could not even be requested on the client side, so
                // the error is shown and the caller reverts the change.
                var task = Db.EditLockAsync(_valueListId);
                if (task == null)
                {
                    ShowErrorMessage(EditingResult.ClientContentionOrRestriction(Db));
                    return false;
                }

                // Status becomes Locking before the await, so further keystrokes return true here
                // without asking for a second lock.
                _editInfo.Locking();
                BeginEditRest(task);
                return true;
            case EditStatus.Locking:
            case EditStatus.Locked:
                return true;
            // Once a commit has started, further edits are rejected and reverted.
            case EditStatus.Commiting:
                return false;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    [SuppressMessage("Style", "VSTHRD100:非同期メソッドのシグネチャで async void メソッドを避ける")]
    private async void BeginEditRest(Task<LockResult> task)
    {
        try
        {
            var result = await task;
            if (result.IsSuccess)
            {
                _editInfo.Locked(result.LockNo);
                Title = _orgTitle + "（編集中）";
            }
            else
            {
                // On a refused lock, the user's typing is reverted and the status returns to
                // NoEdit, so the next change tries again.
                ResetControls();
                _editInfo.Clear();
                ShowErrorMessage(EditingResult.ServerLockError(result));
            }
        }
        catch (Exception ex)
        {
            UtilitiesLib.Log.StaticLog.UnexpectedException(ex, nameof(BeginEditRest));
        }
    }

    private void ShowErrorMessage(EditingResult result) =>
        _uiGlobal.ShowError(result, Title, owner: this);

    [SuppressMessage("Style", "VSTHRD100:非同期メソッドのシグネチャで async void メソッドを避ける")]
    private async void OkProcess()
    {
        try
        {
            var data = new ValueListData();
            var message = GetValueListData(data);
            if (message != null) { _uiGlobal.ShowMessage(message); return; }

            var transaction = CreateTransaction(data);
            // A failed check leaves _isOk false and the window open, so the user can correct the
            // input.
            if (!CheckTransaction(transaction)) return;
            _isOk = true;
            Close();

            // Closing first means the commit continues after the window is gone. HasEditLockAsync
            // waits out a pending lock request, and nothing is committed if no lock was obtained.
            if (!await _editInfo.HasEditLockAsync()) return;
            // Commiting status makes BeginEdit reject edits during the await; the lock number ties
            // the commit to the held lock.
            _editInfo.Commiting();
            transaction.AddLockNo(_editInfo.LockNo);
            var age = await Db.CommitAsync(transaction);
            _editInfo.Clear();
            // A negative age from CommitAsync signals failure; otherwise the age is passed to
            // Committed subscribers.
            if (age < 0)
            {
                var result = EditingResult.CommitError(transaction);
                _uiGlobal.ShowError(result, owner: this);
                return;
            }

            Committed(this, new ValueListCommittedEventArgs(age, _valueListId, data));
        }
        catch (Exception ex)
        {
            UtilitiesLib.Log.StaticLog.UnexpectedException(ex, nameof(OkProcess));
        }
    }

    private ITransaction CreateTransaction(ValueListData data)
    {
        var transaction = Db.CreateTransaction();
        if (IsNew)
            transaction.AddingValueList(data);
        else
            transaction.ChangingValueList(_valueListId, data);
        return transaction;
    }

    private bool CheckTransaction(ITransaction transaction)
    {
        try
        {
            // Runs only a check under the access lock, so conflicts such as validation errors are
            // reported before the window closes.
            using (Db.BeginAccessLock()) transaction.Check(TransactionCheckType.CheckOnly);
        }
        catch (DataStructureException ex)
        {
            _uiGlobal.ShowMessage(ex.Message);
            return false;
        }

        return true;
    }

    private static readonly UtilitiesLib.Log.Logger Log = UtilitiesLib.Log.Logger.Get("ValueListEditor");

    private void WindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        var status = _editInfo.Status;
        // Only a window that has a lock requested or held has unsaved changes worth asking about.
        if (!_isOk && (status == EditStatus.Locking || status == EditStatus.Locked))
            switch (_uiGlobal.ShowMessage("内容が変更されています。変更内容を確定しますか？",
                        _orgTitle, MessageBoxButton.YesNoCancel))
            {
                case MessageBoxResult.Yes:
                    // Yes cancels this close and queues OkProcess. OkProcess closes the window
                    // again once _isOk is set, or shows its error and leaves the window open.
                    e.Cancel = true;
                    Dispatcher.BeginInvoke(OkProcess);
                    break;
                case MessageBoxResult.No:
                    break;
                case MessageBoxResult.Cancel:
                default:
                    e.Cancel = true;
                    break;
            }
    }

    [SuppressMessage("Style", "VSTHRD100:非同期メソッドのシグネチャで async void メソッドを避ける")]
    private async void WindowClosed(object? sender, EventArgs e)
    {
        try
        {
            // After OK the lock is consumed by the commit in OkProcess, so it is released here
            // only on a close without OK.
            if (_isOk) return;
            if (!await _editInfo.HasEditLockAsync()) return;
            await Db.EditUnlockAsync(_editInfo.LockNo);
        }
        catch (Exception ex)
        {
            UtilitiesLib.Log.StaticLog.UnexpectedException(ex, nameof(WindowClosed));
        }
    }
}
