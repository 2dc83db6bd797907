/*
 * Keeps the current conditional-formatting set and keeps it in step with a shared setting
 * registered on the main container. One table's edits are captured as UpdatingFormatData and
 * compared with an earlier snapshot. Changes are merged into a copy of the set and sent as a
 * shared setting. On success the content replaces the local set, is saved and raises
 * ContentChanged; incoming shared updates take the same SetContent path.
 */
using DataStructure;
using System;
using System.Collections.Generic;
using Main.Data;
using System.Threading.Tasks;
using UiSupporting;
using UiSupporting.ConditionalFormatting;
using System.Windows;
using UtilitiesLib.Basic;

namespace Main.ConditionalFormatting
{
    public class ConditionalFormattingManager : IConditionalFormattingManager
    {
        private IDatabase Db => _mainContainer.Db;
        private readonly MainContainer _mainContainer;
        const string ShareSettingName = @"conditional-format.setting";

        public ConditionalFormattingSet ConditionalFormattingSet { get; private set; }

        public event EventHandler ContentChanged;

        public ConditionalFormattingManager(MainContainer mainContainer, ConditionalFormattingSetContent content)
        {
            _mainContainer = mainContainer;
            ConditionalFormattingSet = new ConditionalFormattingSet(content, Db);
            // GetContent supplies outgoing content for ShareSettingName, and UpdateShareSetting
            // applies content that arrives under it.
            mainContainer.RegisterShareSettingsAction<ConditionalFormattingSetContent>(ShareSettingName, GetContent, UpdateShareSetting);
        }

        public ConditionalFormattingSetContent GetContent(SettingDataArgs args = null)
        {
            using (Db.BeginAccessLock())
            {
                // Callers get a clone made under the database access lock, so changing it cannot
                // touch the live set.
                return JsonUtility.SerializingClone(ConditionalFormattingSet.GetContent());
            }
        }

        private void UpdateShareSetting(ConditionalFormattingSetContent content) => SetContent(content, true);

        public void SetContent(ConditionalFormattingSetContent content, bool saveLog = true)
        {
            // The set is rebuilt from the content each time; saving is optional, but
            // ContentChanged is raised on every call.
            ConditionalFormattingSet = new ConditionalFormattingSet(content, Db);
            if (saveLog)
                _mainContainer.SaveContent();
            ContentChanged?.Invoke(this, EventArgs.Empty);
        }

        public UpdatingFormatData GetUpdatingFormatData(TableId tableId, ConditionalFormattingSet set)
        {
            // Works on a duplicate so the caller's set stays unchanged; a table with no entry gets
            // an empty item list, and common items are ordered high list first, then low.
            set = set.Duplicate(Db);
            if (!set.TableItemListDic.TryGetValue(tableId, out var tableItemList))
                tableItemList = new ConditionalFormattingTableItemList();
            var commonItemList = new List<ConditionalFormattingCommonItem>();
            commonItemList.AddRange(set.CommonItemHighList);
            commonItemList.AddRange(set.CommonItemLowList);
            return new UpdatingFormatData(tableId, tableItemList, commonItemList);
        }

        public async Task<string> UpdateConditionalFormattingSet(UpdatingFormatData data, UpdatingFormatData prevData)
        {
            // When nothing changed, null is returned and nothing is sent.
            if (data.Compare(prevData, Db))
                return null;
            while (true)
            {
                // Both ages are read before the set is copied and are passed to the send along
                // with the content.
                var ss = Db.ShareSettingAge;
                var db = Db.Age;
                var set = ConditionalFormattingSet.Duplicate(Db);
                // If this table's current items no longer match prevData, the set was changed
                // elsewhere and a fixed message is returned instead of sending.
                if (!GetUpdatingFormatData(data.TableId, set).Compare(prevData, Db))
                    return "別のユーザーによって更新されています。最初からやり直して下さい。";

                var content = data.MergeContent(set, Db);
                using (var res = await _mainContainer.SendShareSettingAsync(ShareSettingName, content, ss, db))
                {
                    // A retry restarts the loop with fresh ages and a fresh copy, so the merge is
                    // redone on current data.
                    if (res.ShouldRetry)
                        continue;
                    if (res.HasError)
                        return res.GetErrorMessage();

                    // The merged content is applied and saved locally only after a send with no
                    // retry and no error.
                    this.SetContent(content);
                }
                break;
            }
            return null;
        }

        public void OpenConditionalFormattingWindow(UiGlobal uiGlobal, ITable table, Window owner)
        {
            var w = new ConditionalFormattingWindow(uiGlobal, this, table);
            w.Owner = owner;
            // Shown modally, so this call returns only when the window closes.
            w.ShowDialog();
        }
    }
}
