/*
 * Keeps a list of selectable records and a set of the checked ones, and reports a three-state "all
 * checked" value for the records that are not hidden. SetRecords adds records, links each one back
 * to this table, numbers them and fills the checked set. Records report check changes through
 * RecordCheckChanged, which updates the set and then, through _changedBlock.Run, raises the
 * property change and calls Updated. Updated writes the checked records into the combo in Number
 * order and tells the listener. Close drops the listener and combo and empties both collections.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using Main.Parts.ItemSelection;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;

namespace Main.Parts.ItemSelection
{
    public class ItemSelectionViewTable<T> : List<ItemSelectionViewRecord<T>>, IItemSelectionView, INotifyPropertyChanged
    {
        private IItemSelectionEventListener _eventListener;
        private ComboContainer<T> _combo;

        public event PropertyChangedEventHandler PropertyChanged;

        public HelpMessageItem HelpMessageItem { get; set; }

        /// <summary>
        /// Counts only records that are not hidden: true when all of them are checked, false when
        /// none are, and null when they differ. With no such records the loop leaves value null, so
        /// the getter returns false.
        /// </summary>
        public bool? AllMembersAreChecked
        {
            get
            {
                bool? value = null;
                foreach (var record in this)
                {
                    if (!record.IsHidden)
                    {
                        if (value == null)
                            value = record.IsChecked;

                        else if (value != record.IsChecked)
                            return null;
                    }
                }

                return value.GetValueOrDefault();
            }
            set
            {
                if (value == null)
                    return;

                using (_changedBlock.Guard())
                {
                    bool newValue = value.Value;
                    foreach (var record in this)
                    {
                        if (!record.IsHidden)
                            record.IsChecked = newValue;
                    }
                }
                Updated();
            }
        }

        public ItemSelectionViewTable(IItemSelectionEventListener eventListener, ComboContainer<T> combo)
        {
            _eventListener = eventListener;
            _combo = combo;
        }

        /// <summary>
        /// Numbering restarts at 1 across the whole list, so records already present are renumbered
        /// too. For example, two existing records plus three new ones get 1 through 5. No change
        /// event is raised here.
        /// </summary>
        public void SetRecords(IEnumerable<ItemSelectionViewRecord<T>> records)
        {
            AddRange(records);

            int number = 0;
            foreach (var record in this)
            {
                record.ViewTable = this;
                record.Number = ++number;
                if (record.IsChecked)
                    _checkedRecordSet.Add(record);
            }
        }

        public IList<IItemSelectionViewRecord> GetList()
        {
            return this.Cast<IItemSelectionViewRecord>().ToArray();
        }

        public void RecordCheckChanged(ItemSelectionViewRecord<T> record)
        {
            // The set is changed before the Run call, so it matches the record's IsChecked before
            // anything is notified.
            if (!record.IsChecked)
                _checkedRecordSet.Remove(record);
            else
                _checkedRecordSet.Add(record);

            _changedBlock.Run(() =>
            {
                RecordCheckChangedInternal(record);
            });
        }

        private void RecordCheckChangedInternal(ItemSelectionViewRecord<T> record)
        {
            NotifyAllMembersAreCheckedChanged();

            Updated();
        }

        public void NotifyAllMembersAreCheckedChanged()
        {
            OnPropertyChanged(nameof(AllMembersAreChecked));
        }

        private void Updated()
        {
            // A HashSet has no order, so sorting by Number fixes the order; checked records
            // numbered 3 and 1 reach the combo as 1, 3.
            ItemSelectionUtility.SetComboValue(_combo, _checkedRecordSet.OrderBy(r => r.Number).ToArray());
            _eventListener?.ItemSelectionUpdated();
        }

        public void Close()
        {
            _eventListener = null;
            _combo = null;
            _checkedRecordSet.Clear();
            Clear();
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private readonly HashSet<ItemSelectionViewRecord<T>> _checkedRecordSet = new HashSet<ItemSelectionViewRecord<T>>();
        private readonly NonReentrantBlock _changedBlock = new NonReentrantBlock();
    }
}
