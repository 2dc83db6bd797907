/*
 * Builds a bindable list of layout rows for one table. CardLayoutViewTable.Update pulls the layout
 * data for a table from the layout manager and refills itself with CardLayoutViewRecord rows. When
 * the same table is shown again, it reuses row objects by layout index. Each row exposes name and
 * memo from its latest data. It also exposes a bold font weight whenever the shared change
 * callback reports it as changed. Updating a row's data raises no notifications, so callers use
 * NotifyChanged or Refresh to make bound views re-read it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Infragistics.Collections;
using UiSupporting;

namespace Main.Card.LayoutManagement
{
    internal class CardLayoutViewRecord : UiSupporting.Mvvm.AbstractViewModel, CommonData.INamedElement
    {
        /// <summary>
        /// Callback shared with the owning table; it decides per row whether the row is drawn bold.
        /// </summary>
        private readonly Func<CardLayoutViewRecord,bool> _isChangedFunc;

        /// <summary>
        /// Replaced only by Update; Name and Memo read through it on every access.
        /// </summary>
        private CardPropertyLayoutManager.CardPropertyLayoutData _layoutData;

        public FontWeight FontWeight => GetFontWeight();

        [DisplayName("レイアウト名")]
        public string Name => _layoutData.Name;

        [DisplayName("メモ")]
        public string Memo => _layoutData.Memo;

        internal DataStructure.TableId TableId { get; }

        internal int LayoutIndex { get; }

        public CardLayoutViewRecord(DataStructure.TableId tableId, int layoutIndex, Func<CardLayoutViewRecord,bool> isChangedFunc)
        {
            TableId = tableId;
            LayoutIndex = layoutIndex;
            _isChangedFunc = isChangedFunc;
        }

        public void Update(CardPropertyLayoutManager.CardPropertyLayoutData data)
        {
            // Raises no property change here; NotifyChanged is what tells bound views about the
            // new name and memo.
            _layoutData = data;
        }

        private FontWeight GetFontWeight()
        {
            // Evaluated on each read of FontWeight, so a changed state only shows once Refresh
            // raises the notification.
            if (!_isChangedFunc.Invoke(this))
            {
                return FontWeights.Normal;
            }
            return FontWeights.Bold;
        }

        public void NotifyChanged()
        {
            OnPropertyChanged(nameof(Name));
            OnPropertyChanged(nameof(Memo));
            Refresh();
        }

        public void Refresh()
        {
            OnPropertyChanged(nameof(FontWeight));
        }
    }

    internal class CardLayoutViewTable : ObservableCollectionExtended<CardLayoutViewRecord>
    {
        /// <summary>
        /// Table whose rows are currently held; Update compares against it to decide whether
        /// existing rows can be reused.
        /// </summary>
        private DataStructure.TableId _tableId = DataStructure.TableId.Empty;
        private readonly CardPropertyLayoutManager _propertyLayoutManager;
        private readonly Func<CardLayoutViewRecord,bool> _isChangedFunc;

        public CardLayoutViewTable(CardPropertyLayoutManager propertyLayoutManager, Func<CardLayoutViewRecord,bool> isChangedFunc)
        {
            _propertyLayoutManager = propertyLayoutManager;
            _isChangedFunc = isChangedFunc;
        }

        public void Update(DataStructure.TableId tableId)
        {
            using (UiSupporting.UiUtilities.ControlUtility.BeginUpdate(this))
            {
                // Existing rows are keyed for reuse only when the same table is shown again.
                // Refreshing a table with layouts 0, 1 and 2 keeps the same three row objects,
                // while switching to another table builds all rows fresh.
                var existsRecord = _tableId == tableId
                    ? this.ToDictionary(r => r.LayoutIndex)
                    : new Dictionary<int, CardLayoutViewRecord>();

                Clear();

                foreach (var data in _propertyLayoutManager.GetCardPropertyLayoutDataArray(tableId))
                {
                    // Layouts new to this table get a fresh row. Rows whose index is no longer
                    // returned were dropped by the Clear above and are not re-added.
                    if (!existsRecord.TryGetValue(data.LayoutIndex, out var record))
                    {
                        record = new CardLayoutViewRecord(tableId, data.LayoutIndex, _isChangedFunc);
                    }

                    record.Update(data);

                    Add(record);
                }
                // Recorded only after the refill, so the next Update compares against the table
                // now on screen.
                _tableId = tableId;
            }
        }
    }
}
