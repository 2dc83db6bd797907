/*
 * A selectable row with a number, flags, a display name and a value. Changing its check state
 * notifies the owning view table, so the table learns of each real toggle of any of its records.
 */
namespace Main.Parts.ItemSelection
{
    public class ItemSelectionViewRecord<T> : UiSupporting.Mvvm.AbstractViewModel, IItemSelectionViewRecord
    {
        private bool _isChecked;

        /// <summary>
        /// 親のView表
        /// </summary>
        public ItemSelectionViewTable<T> ViewTable { get; set; } = null!;

        /// <summary>
        /// 番号
        /// </summary>
        public int Number { get; set; }

        /// <summary>
        /// 論理削除済みであるか
        /// </summary>
        public bool IsDeleted { get; set; }

        /// <summary>
        /// 非表示であるか
        /// </summary>
        public bool IsHidden { get; set; }

        /// <summary>
        /// 表示名
        /// </summary>
        public string Name { get; set; } = null!;

        /// <summary>
        /// チェック状態
        /// </summary>
        public bool IsChecked
        {
            get => _isChecked;
            set
            {
                // The table is notified only when SetValue reports a change, so setting the same
                // state again does not call RecordCheckChanged.
                var r = SetValue(ref _isChecked, value);
                if (r)
                {
                    // The null-conditional call means a record whose table is not yet assigned
                    // changes state silently, even though the property is declared non-null.
                    ViewTable?.RecordCheckChanged(this);
                }
            }
        }

        /// <summary>
        /// 値
        /// </summary>
        public T Value { get; set; } = default!;
    }
}
