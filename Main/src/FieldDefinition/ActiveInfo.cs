/*
 * Remembers which band, field and cell were active so focus can be put back after the view schema
 * is rebuilt. The constructor stores values as a chain: a band, then a field, then a field name,
 * stopping at the first null or empty one. The Pop methods are meant to be called in that order:
 * PopViewBand, then PopViewField on the band it returned, then PopCell on that row's cells. Each
 * Pop consumes its own slot. When a band or field cannot be found again, the later slots are
 * cleared too, so the rest of the chain returns null.
 */
using System.Linq;
using DataStructure;
using Infragistics.Windows.DataPresenter;

namespace Main.FieldDefinition
{
    /// <summary>
    /// フィールド定義表示状態
    /// </summary>
    public class ActiveInfo
    {
        /// <summary>
        /// バンド
        /// </summary>
        private DefViewBand _viewBand;

        /// <summary>
        /// フィールドタブID
        /// </summary>
        private DefViewField _viewField;

        /// <summary>
        /// 項目名
        /// </summary>
        private string _fieldName;

        /// <summary>
        /// 項目名をアクティブ後に編集状態とするか
        /// </summary>
        public bool ShouldStartEditingFieldName { get; }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="viewBand"></param>
        /// <param name="viewField"></param>
        /// <param name="fieldKeyName"></param>
        /// <param name="startEditingFieldName"></param>
        public ActiveInfo(DefViewBand viewBand, DefViewField viewField, string fieldKeyName, bool startEditingFieldName = false)
        {
            // With no band, nothing is stored, and every Pop method returns null.
            if (viewBand == null) return;
            _viewBand = viewBand;

            // ShouldStartEditingFieldName is set only when a field is present, so a band-only
            // instance always reports false.
            if (viewField == null) return;
            _viewField = viewField;
            ShouldStartEditingFieldName = startEditingFieldName;

            // An empty key name counts as no name, so PopCell returns null for it.
            if (string.IsNullOrEmpty(fieldKeyName)) return;
            _fieldName = fieldKeyName;
        }

        /// <summary>
        /// 初期化
        /// </summary>
        /// <param name="viewBand"></param>
        /// <param name="viewField"></param>
        /// <param name="cell"></param>
        public ActiveInfo(DefViewBand viewBand, DefViewField viewField, Cell cell)
            : this(viewBand, viewField, cell?.Field.Name)
        { }

        #region Extension

        /// <summary>
        /// 新規項目か判別する
        /// </summary>
        /// <param name="viewField"></param>
        /// <returns></returns>
        public static bool IsNewField(DefViewField viewField)
        {
            // This is a reference check against the shared NewViewField sentinel. A separately
            // constructed empty DefViewField is not treated as new.
            return ReferenceEquals(viewField, NewViewField);
        }

        /// <summary>
        /// 現在の DefViewBand 表示状態を取得する。なければ null
        /// </summary>
        public DefViewBand PopViewBand(DefViewSchema viewSchema)
        {
            // Each Pop is one-shot. The slot is cleared before the search, so a second call
            // returns null even if the first call succeeded.
            if (_viewBand == null) return null;

            var oldViewBand = _viewBand;
            _viewBand = null;

            // The search starts at the rebuilt schema's root. It matches the same object first,
            // then a band whose non-empty Band.Id equals the old one, so a replaced band object
            // with the same id still resolves.
            var newBand = FindViewBand(viewSchema.RootViewBand, oldViewBand);
            if (newBand != null)
            {
                return newBand;
            }

            // 見つからなかった場合は、他の解放対象もクリアする。フィールドなど
            _viewField = null;
            // The band is gone, so the remembered field and cell cannot be restored either.
            // Clearing them makes the later PopViewField and PopCell calls return null.
            _fieldName = null;
            return null;
        }

        /// <summary>
        /// 再帰的に探す
        /// </summary>
        /// <param name="viewBand"></param>
        /// <param name="oldBand"></param>
        /// <returns></returns>
        private static DefViewBand FindViewBand(DefViewBand viewBand, DefViewBand oldBand)
        {
            // Depth-first, pre-order search: a node is tested before its children, and the first
            // hit in Nodes order wins.
            if (ReferenceEquals(viewBand, oldBand)) return viewBand;
            var id = viewBand.Band.Id;
            // Empty ids never match, so two unsaved bands that both have empty ids are not
            // mistaken for each other.
            if (!id.IsEmpty && id == oldBand.Band.Id) return viewBand;
            return viewBand.Nodes
                .Select(childViewBand => FindViewBand(childViewBand, oldBand))
                .FirstOrDefault(ret => ret != null);
        }

        /// <summary>
        /// 現在の項目表示状態を取得する。なければ null
        /// </summary>
        public DefViewField PopViewField(DefViewBand viewBand)
        {
            if (_viewField == null) return null;

            var oldViewField = _viewField;
            _viewField = null;

            // The new-field sentinel is returned as itself. Its name is dropped, so PopCell yields
            // nothing.
            if (IsNewField(oldViewField))
            {
                _fieldName = null;
                return NewViewField;
            }

            var oldFieldId = oldViewField.Field.Id;
            // Only this band's own FieldCollection is scanned, not child bands. Matching is by
            // reference first, then by non-empty Field.Id.
            foreach (var viewField in viewBand.FieldCollection)
            {
                if (ReferenceEquals(viewField, oldViewField)) return viewField;

                var id = viewField.Field.Id;
                if (!id.IsEmpty && id == oldFieldId) return viewField;
            }

            // No matching field means the remembered cell name can no longer apply.
            _fieldName = null;
            return null;
        }

        /// <summary>
        /// 記録したアクティブセルを取得する
        /// </summary>
        /// <param name="cells"></param>
        /// <returns></returns>
        public Cell PopCell(CellCollection cells)
        {
            if (_fieldName == null) return null;

            var name = _fieldName;
            _fieldName = null;

            // Returns the first cell whose field name equals the stored name, or null when none
            // does.
            return cells.FirstOrDefault(cell => cell.Field.Name == name);
        }

        #endregion

        /// <summary>
        /// 新規項目
        /// </summary>
        public static readonly DefViewField NewViewField = new DefViewField();
    }
}
