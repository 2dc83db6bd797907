/*
 * Keeps the table layout settings in memory, hands out deep copies of them, and writes changes
 * back through the main container's shared-setting channel. The constructor registers GetContent
 * and UpdateShareSetting under one setting name, so the container can read the current content and
 * push in content that arrives from outside, which then goes to SetContent. Edits from the saving
 * window go through ProcessLayoutContent, which works like an optimistic lock. It checks that the
 * stored layout still matches what the caller last saw, applies the edit to a cloned copy, and
 * sends that copy with the database ages captured at the start. It loops again when the send asks
 * for a retry.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using DataStructure;
using Main.Data;
using Main.MainPanes.RecordList;
using UtilitiesLib.Basic;

namespace Main.LayoutKeeping
{
    public class TableLayoutManager
    {
        /// <summary>
        /// Key under which the content is both registered and sent as a shared setting, so both
        /// calls must use this one name.
        /// </summary>
        private const string ShareSettingName = "table-layout.setting";
        private readonly MainContainer _mainContainer;
        /// <summary>
        /// Replaced as a whole by SetContent rather than edited in place; every method here that
        /// hands it out passes it through SerializingClone first.
        /// </summary>
        private TableLayoutContent _content;

        /// <summary>
        /// Raised after every SetContent, whether the change came from this process or from a
        /// shared-setting update.
        /// </summary>
        public event EventHandler ItemChanged;

        private IDatabase Db => _mainContainer.Db;

        public TableLayoutManager(MainContainer mainContainer, TableLayoutContent content)
        {
            _mainContainer = mainContainer;
            // A null argument becomes an empty content object, so the manager starts with no table
            // entries instead of null.
            _content = content ?? new TableLayoutContent();

            mainContainer.RegisterShareSettingsAction(
                ShareSettingName, GetContent, UpdateShareSetting);
        }

        /// <summary>
        /// The argument is ignored. Callers get a clone, and the saving window keeps such a clone
        /// as its "previous" state for the concurrency check.
        /// </summary>
        public TableLayoutContent GetContent(SettingDataArgs args = null)
        {
            return JsonUtility.SerializingClone(_content);
        }

        private void UpdateShareSetting(TableLayoutContent content)
        {
            // Content pushed in from the shared setting is always saved as well as stored.
            SetContent(content, saveLog: true);
        }

        /// <summary>
        /// Stores the given object as-is without cloning. saveLog=false skips the container save,
        /// but ItemChanged is still raised.
        /// </summary>
        public void SetContent(TableLayoutContent content, bool saveLog = true)
        {
            _content = content;

            if (saveLog)
                _mainContainer.SaveContent();

            ItemChanged?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// レイアウト情報 (shouldMerge:=true の場合は Base にマージ)
        /// </summary>
        public IRecordListPaneContent GetLayoutContent(TableId tableId, long layoutId = -1, bool shouldMerge = false)
        {
            // With no entry for the table, the result is null whatever layoutId and shouldMerge
            // are.
            var tableContent = _content.FindTableContent(tableId);
            if (tableContent == null)
                return null;

            var baseLayoutContent = JsonUtility.SerializingClone(tableContent.BaseLayout);
            // The default -1 selects the base layout, and shouldMerge has no effect in that case.
            if (layoutId == -1)
                return baseLayoutContent;

            var namedLayoutContent = JsonUtility.SerializingClone(tableContent.NamedLayouts?.FirstOrDefault(l => l.Id == layoutId));
            if (!shouldMerge)
                return namedLayoutContent;

            // マージ

            if (baseLayoutContent == null)
                return namedLayoutContent;

            if (namedLayoutContent == null)
                return baseLayoutContent;

            // Merging fills only the parts the named layout left unset. For example, a named
            // layout that saved only Sort gets the base Filter, FieldLayout, Aggregate and
            // expansion state while keeping its own Sort.
            if (namedLayoutContent.Filter == null)
                namedLayoutContent.Filter = baseLayoutContent.Filter;
            if (namedLayoutContent.Sort == null)
                namedLayoutContent.Sort = baseLayoutContent.Sort;
            if (namedLayoutContent.FieldLayout == null)
                namedLayoutContent.FieldLayout = baseLayoutContent.FieldLayout;
            if (namedLayoutContent.Aggregate == null)
                namedLayoutContent.Aggregate = baseLayoutContent.Aggregate;
            if (!namedLayoutContent.IsDefaultExpanded.HasValue)
                namedLayoutContent.IsDefaultExpanded = baseLayoutContent.IsDefaultExpanded;
            return namedLayoutContent;
        }

        /// <summary>
        /// Returns null on success, or a message to show the user.
        /// </summary>
        public async Task<string> DeleteLayoutContent(TableId tableId, TableLayoutContent.LayoutContent layoutContent)
        {
            return await ProcessLayoutContent(tableId, layoutContent, layoutContent,
                content =>
                {
                    // The delete runs on the cloned copy; a false result stops the operation
                    // before anything is sent.
                    if (!content.Delete(tableId, layoutContent.Id))
                        return "削除に失敗しました。";
                    return null;
                });
        }

        /// <summary>
        /// prevLayoutContent is the version the caller last saw. The new layout is cloned inside
        /// the lambda, so the Id that SetIdAndMerge assigns goes to the clone and not to the
        /// caller's object.
        /// </summary>
        public async Task<string> UpdateLayoutContent(TableId tableId, TableLayoutContent.LayoutContent layoutContent, TableLayoutContent.LayoutContent prevLayoutContent)
        {
            return await ProcessLayoutContent(tableId, layoutContent, prevLayoutContent,
                content => SetIdAndMerge(content, tableId, JsonUtility.SerializingClone(layoutContent)));
        }

        private async Task<string> ProcessLayoutContent(TableId tableId, TableLayoutContent.LayoutContent layoutContent, TableLayoutContent.LayoutContent prevLayoutContent, Func<TableLayoutContent, string> func)
        {
            for (; ; )
            {
                // The ages are read before the content is inspected, so the send can detect a
                // change that lands between the check and the send.
                var shareSettingAge = Db.ShareSettingAge;
                var age = Db.Age;
                var oldTableContent = _content.FindTableContent(tableId);
                // Finds the currently stored version of the same layout: the base layout, or the
                // named layout with the same Id.
                var oldLayoutContent = layoutContent.IsBaseLayout
                                           ? oldTableContent?.BaseLayout
                                           : oldTableContent?.FindNamedLayoutContent(layoutContent.Id);

                // Compares serialized forms. A mismatch ends the operation without a retry,
                // telling the user that someone else has updated it.
                if (!JsonUtility.SerializingCompare(prevLayoutContent, oldLayoutContent))
                    return "別のユーザーによって更新されています。再度実行して下さい。";

                // The edit is made on a copy, so a failed or rejected send leaves _content
                // unchanged.
                var content = JsonUtility.SerializingClone(_content);
                var result = func(content);
                if (result != null)
                    return result;

                using (var x = await _mainContainer.SendShareSettingAsync(ShareSettingName, content, shareSettingAge, age))
                {
                    // A retry re-reads the ages, repeats the comparison against the latest
                    // content, and runs func again on a fresh clone.
                    if (x.ShouldRetry)
                        continue;
                    if (x.HasError)
                        return x.GetErrorMessage();
                  
                    // Only after a send without error is the edited copy adopted, saved and
                    // announced.
                    SetContent(content);
                }
                break;
            }

            return null;
        }

        private static string SetIdAndMerge(TableLayoutContent content, TableId tableId, TableLayoutContent.LayoutContent layoutContent)
        {
            // A table that has no entry yet gets one, so a first save for a table succeeds.
            var tableContent = content.FindTableContent(tableId);
            if (tableContent == null)
            {
                tableContent = new TableLayoutContent.TableContent { Table = tableId.Value };
                content.AddTableContent(tableContent);
            }

            if (layoutContent.IsBaseLayout)
            {
                tableContent.BaseLayout = layoutContent;
            }
            else
            {
                // Names must be unique among the other named layouts. A layout that keeps its own
                // name (same Id) passes, which lets an overwrite or a rename succeed.
                if (tableContent.NamedLayouts?.Any(l => l.Id != layoutContent.Id && l.Name == layoutContent.Name) == true)
                    return "名前が重複します。別の名前でやり直して下さい。";

                tableContent.UpdateNamedLayoutContent(layoutContent);

                if (!layoutContent.IsSetId)
                    layoutContent.Id = Math.Max(DateTime.UtcNow.Ticks, tableContent.NamedLayouts.Max(l => l.Id) + 1);
            }
            return null;
        }

        public void OpenSavingWindow(
            UiSupporting.UiGlobal uiGlobal,
            RecordListPane recordListPane,
            System.Windows.Window owner)
        {
            var tableId = recordListPane.Table.Id;
            // The window gets a clone of this table's layouts, or an empty one, as its baseline
            // for name lookups and concurrency checks.
            var prevTableContent = JsonUtility.SerializingClone(_content.FindTableContent(tableId)) ?? new TableLayoutContent.TableContent();
            var window = new TableLayoutSavingWindow(uiGlobal, this, recordListPane, prevTableContent)
            {
                Owner = owner
            };
            window.ShowDialog();
        }
    }
}
