/*
 * Flat serialized form of one mapping element that can be either a group or an item. Only the
 * region that matches ElementType is filled with meaningful values. GetBand and GetRefTableInfo
 * turn the stored numbers back into live schema objects through IdCreator. Each returns null when
 * nothing was stored or nothing matches, and MappingGroup.Create rejects a group whose stored
 * reference fails to resolve.
 */
using DataStructure;
using DataStructure.Sorting;
using DataStructure.Util;
using UiSupporting;
using UiSupporting.ConditionFormula;

namespace Main.Output.Mapping
{
    /// <summary>
    /// 出力先のセルに設定する表示項目情報のシリアライズ要素
    /// </summary>
    public class MappingElementContent
    {
        /// <summary>要素種別</summary>
        public MappingElementType ElementType { get; set; }
        
        #region グループ要素のプロパティ

        /// <summary>グループの種類</summary>
        public MappingGroupType GroupType { get; set; }

        /// <summary>取得先Band</summary>
        public int? Band { get; set; }

        /// <summary>参照先テーブル ((null)ならBand指定)</summary>
        public RefTableInfoContent RefTableInfo { get; set; }

        /// <summary>この要素を描画する向き</summary>
        public RepeatOrientation RepeatOrientation { get; set; }

        /// <summary>繰り返し数上限 ((null)では不明指定)</summary>
        public int? RepetitionMax { get; set; }

        /// <summary>繰り返し方法</summary>
        public RepetitionMethod RepetitionMethod { get; set; }

        /// <summary>繰返しサイズ設定</summary>
        public RepetitionSize RepetitionSize { get; set; }

        /// <summary>
        /// 表示要素のリスト
        /// </summary>
        public MappingElementContent[] Elements { get; set; }

        /// <summary>ソート項目 null：なし</summary>
        public SortingFieldContent[] SortingFields { get; set; }

        /// <summary>既定の絞込み条件</summary>
        public UiSupporting.ConditionFormula.ConditionBundleContent FilterCondition { get; set; }

        #endregion

        #region アイテム要素のプロパティ

        /// <summary>値の種別</summary>
        public MappingValueType ValueType { get; set; }

        /// <summary>シートNo</summary>
        public int SheetIndex { get; set; }

        /// <summary>行番号 (1から)</summary>
        public int Row { get; set; }

        /// <summary>列番号 (1から)</summary>
        public int Column { get; set; }

        /// <summary>帳票に出す値</summary>
        public MappingValueInfoContent ValueInfo { get; set; }

        #endregion

        /// <summary>
        /// 取得アドレスで指定された値表示帯を取得する
        /// </summary>
        public IBand GetBand(IdCreator idCreator, ITable table)
        {
            // No stored band is not an error; MappingGroup.Create only fails when a band number
            // was stored but did not resolve.
            if (this.Band == null)
                return null;
            // The stored number is translated into a band id within the given table before the
            // schema lookup.
            var bandId = idCreator.GetBandId(table, this.Band.Value);
            // Whatever the schema returns, including null, goes back to the caller, which does the
            // checking.
            var band = table.Schema.GetBand(bandId);
            return band;
        }

        /// <summary>
        /// 取得アドレスで指定された値表示帯を取得する
        /// </summary>
        public RefTableInfo GetRefTableInfo(IdCreator idCreator, ITable linkedTable)
        {
            if (this.RefTableInfo == null)
                return null;
            // The table is resolved first, because the field id can only be resolved within that
            // table.
            var refTableId = idCreator.GetTableId(this.RefTableInfo.RefTable);
            var refTable = idCreator.Db.GetTable(refTableId);
            var refFieldId = idCreator.GetFieldId(refTable, this.RefTableInfo.RefField);
            // A missing table comes back as the database's empty table, which has no fields, so a
            // missing table or a missing field returns null here.
            var refField = refTable.GetField(refFieldId);
            if (refField == null)
                return null;
            // linkedTable is the table that holds the link; RefTableInfo uses it only to build its
            // display name.
            var info = new RefTableInfo(refTable, refField, linkedTable);
            return info;
        }
    }
}
