using System;
using System.Diagnostics;

namespace DataStructure.Calculation {
    /// <summary>
    /// DBアイテムのエレメントです。
    /// </summary>
    internal static class DbItemElement {

        /// <summary>
        /// 空を表すエレメントを取得します。
        /// </summary>
        /// <returns>取得したエレメント</returns>
        public static IDbItemElement GetEmptyElement() {
            // The element has no predecessor and has the empty flag set, so all three of its texts
            // are empty strings and its value is the empty calculation value.
            return new DbItemDeletedElement(null, true);
        }

        /// <summary>
        /// 参照テーブルと項目に対応するエレメントを取得します。
        /// </summary>
        /// <param name="previousElement">前のエレメント</param>
        /// <param name="refTableAndField">取得する参照テーブルと項目</param>
        /// <returns>取得したエレメント</returns>
        public static IDbItemElement GetRefRecordsElement(IDbItemElement previousElement, RefTableAndField refTableAndField) {
            if (!refTableAndField.IsValid) {
                return new DbItemDeletedElement(previousElement);
            }
            return new DbItemRefRecordsElement(previousElement, refTableAndField);
        }

        /// <summary>
        /// テーブルとレコードIDに対応するエレメントを取得します。
        /// </summary>
        /// <param name="previousElement">前のエレメント</param>
        /// <param name="table">取得するテーブル</param>
        /// <param name="recordId">取得するレコードID</param>
        /// <returns>取得したエレメント</returns>
        public static IDbItemElement GetRecordElement(IDbItemElement previousElement, ITable table, RecordId recordId) {
            if (table == null || table.IsDeleted) {
                return new DbItemDeletedElement(previousElement, false, ":###");
            }
            // The record ID is stored as given; only the table is checked here.
            return new DbItemRecordElement(previousElement, table, recordId);
        }

        /// <summary>
        /// 親帳票に対応するエレメントを取得します。
        /// </summary>
        /// <param name="previousElement">前のエレメント</param>
        /// <param name="parentBand">取得する親帳票</param>
        /// <param name="toRoot">親パーツか根パーツに対応しているかどうか</param>
        /// <returns>取得したエレメント</returns>
        public static IDbItemElement GetParentBandElement(IDbItemElement previousElement, IBand parentBand, bool toRoot) {
            if (parentBand == null) {
                return new DbItemDeletedElement(previousElement);
            }
            bool isRootBand = parentBand.IsRootBand();
            // The band object itself is not kept. Only whether it is the root band and its table
            // ID, or TableId.Empty, are read now and stored in the element.
            return new DbItemParentBandElement(previousElement, toRoot, isRootBand, parentBand?.GetTable()?.Id ?? TableId.Empty);
        }

        /// <summary>
        /// 自パートに対応するエレメントを取得します。
        /// </summary>
        /// <param name="previousElement">前のエレメント</param>
        /// <param name="selfBand">取得する自パート</param>
        /// <returns>取得したエレメント</returns>
        public static IDbItemElement GetSelfBandElement(IDbItemElement previousElement, IBand selfBand) {
            if (selfBand == null) {
                return new DbItemDeletedElement(previousElement);
            }
            bool isRootBand = selfBand.IsRootBand();
            return new DbItemSelfBandElement(previousElement, isRootBand, selfBand?.GetTable()?.Id ?? TableId.Empty);
        }

        /// <summary>
        /// 子パートに対応するエレメントを取得します。
        /// </summary>
        /// <param name="previousElement">前のエレメント</param>
        /// <param name="childBand">取得する子パート</param>
        /// <returns>取得したエレメント</returns>
        public static IDbItemElement GetChildBandElement(IDbItemElement previousElement, IBand childBand) {
            if (childBand == null) {
                return new DbItemDeletedElement(previousElement, false, "/");
            }
            // Unlike the band elements above, the child element keeps the band object and reads
            // its name, ID and table each time it is asked.
            return new DbItemChildBandElement(previousElement, childBand);
        }

        /// <summary>
        /// 項目に対応するエレメントを取得します。
        /// </summary>
        /// <param name="previousElement">前のエレメント</param>
        /// <param name="field">取得する項目</param>
        /// <returns>取得したエレメント</returns>
        public static IDbItemElement GetFieldElement(IDbItemElement previousElement, IField field) {
            if (field == null) {
                return new DbItemDeletedElement(previousElement);
            }
            return new DbItemFieldElement(previousElement, field);
        }

        /// <summary>
        /// 情報に対応するエレメントを取得します。
        /// </summary>
        /// <param name="infoName">情報名</param>
        /// <param name="table">テーブル</param>
        /// <returns>取得したエレメント</returns>
        public static IDbItemElement GetInfoElement(string infoName, ITable table) {
            // Info elements are created without a predecessor, so they always start a chain. The
            // constructor rejects unknown names with ArgumentException, which this method turns
            // into a null result that callers must check.
            try {
                return new DbItemInfoElement(infoName, table);
            } catch (ArgumentException) {
                return null;
            }
        }

        /// <summary>
        /// 参照レコード情報に対応しているかどうかを取得します。
        /// </summary>
        /// <param name="firstElement">最初のエレメント</param>
        /// <returns>参照レコード情報に対応しているかどうか</returns>
        public static bool SupportsReferenceRecordInfo(IDbItemElement firstElement) {
            // Probes each element from the first onward by asking for reference records with a
            // null record and null info. NotSupportedException ends the walk with false. Any other
            // exception, such as one raised by the null arguments, is ignored and the walk moves
            // on. So the result is true unless some element, or an element it forwards to, reports
            // that it cannot support the lookup.
            for (IDbItemElement element = firstElement; element != null; element = element.NextElement) {
                try {
                    element.GetReferenceRecordInfo(null, null);
                } catch (NotSupportedException) {
                    return false;
                } catch (Exception) {
                }
            }
            return true;
        }

        #region AbstractDbItemElement

        /// <summary>
        /// 抽象DBアイテムのエレメントです。
        /// </summary>
        private abstract class AbstractDbItemElement : IDbItemElement {

            /// <summary>
            /// 基底クラスの AbstractDbItemElement のインスタンスを初期化します。
            /// </summary>
            /// <param name="previousElement">前のDBアイテムのエレメント</param>
            protected AbstractDbItemElement(IDbItemElement previousElement) {
                // Linking in both directions here is what builds the chain. Passing a previous
                // element makes this one its successor, replacing any successor it had. With null,
                // the element starts a new chain.
                if (previousElement != null) {
                    this.PreviousElement = previousElement;
                    previousElement.NextElement = this;
                }
            }

            /// <summary>
            /// 全体の階層数を取得します。
            /// </summary>
            /// <returns>全体の階層数</returns>
            public int GetTotalLayer() {
                return this.LayerCount + (NextElement?.GetTotalLayer() ?? 0);
            }

            /// <summary>
            /// DBアイテムのエレメントが完成したときの処理を行います。
            /// </summary>
            /// <param name="option">DBアイテムのオプション</param>
            public void Completed(DbItemOption option) {
                // Runs CompletedOverride on this element and every element after it, so call it on
                // the head once the chain is complete. Field elements that are not reached keep a
                // null converter. The cast requires every following element to derive from this
                // abstract class.
                for (AbstractDbItemElement element = this; element != null; element = (AbstractDbItemElement)element.NextElement) {
                    element.CompletedOverride(option);
                }
            }

            /// <summary>
            /// DBアイテムのエレメントが完成したときの処理を行います。
            /// </summary>
            /// <param name="option">DBアイテムのオプション</param>
            protected virtual void CompletedOverride(DbItemOption option) {
            }

            /// <summary>
            /// 最初のエレメントを取得します。
            /// </summary>
            /// <returns>最初のエレメント</returns>
            protected IDbItemElement GetFirstElement() {
                // Walks back through PreviousElement until it reaches an element with no
                // predecessor. The cell info of record, band and field steps is built from that
                // head element.
                for (IDbItemElement currElement = this; ; currElement = currElement.PreviousElement) {
                    if (currElement.PreviousElement == null) {
                        return currElement;
                    }
                }
            }

            #region プロパティ

            /// <summary>
            /// 前の項目を取得、設定します。
            /// </summary>
            public IDbItemElement PreviousElement {
                // Set by the constructor when a predecessor is given; null for the head of a
                // chain.
                get;
                set;
            }

            /// <summary>
            /// 次の項目を取得、設定します。
            /// </summary>
            public IDbItemElement NextElement {
                // Set by the constructor of the following element. Null marks the last step, which
                // is where each element switches from forwarding records to producing the value
                // itself.
                get;
                set;
            }

            /// <summary>
            /// 階層数を取得します。
            /// </summary>
            protected abstract int LayerCount {
                // Number of layers this single step adds; GetTotalLayer sums it over the rest of
                // the chain.
                get;
            }

            /// <summary>
            /// 入力テキストを取得します。
            /// </summary>
            public abstract string InputText {
                get;
            }

            /// <summary>
            /// 表示テキストを取得します。
            /// </summary>
            public abstract string DisplayText {
                get;
            }

            /// <summary>
            /// 保存テキストを取得します。
            /// </summary>
            public abstract string SaveText {
                get;
            }

            /// <summary>
            /// 項目を取得します。
            /// </summary>
            public virtual IField Field {
                // Only field elements override this; every other step reports no field.
                get {
                    return null;
                }
            }

            #endregion

            #region CalculationCellDataInfo

            /// <summary>
            /// 計算セル情報を取得します。
            /// </summary>
            /// <returns>計算セル情報</returns>
            public abstract CellDataInfo GetCellInfo();

            #endregion

            #region CalculationValue

            /// <summary>
            /// 計算用の値を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">計算コンテキスト情報</param>
            /// <returns>取得した値</returns>
            public abstract ICalculationValue GetCalculationValue(IRecord record, CalculationContextInfo info);

            #endregion

            #region ReferenceRecordGetter

            /// <summary>
            /// 参照レコード情報を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">参照レコード情報</param>
            public abstract void GetReferenceRecordInfo(IRecord record, ReferenceRecordInfo info);

            #endregion
        }
        #endregion

       #region DbItemDeletedElement

        /// <summary>
        /// 空と削除されているを表すDBアイテムのエレメントです。
        /// </summary>
        private class DbItemDeletedElement : AbstractDbItemElement {

            /// <summary>
            /// When true, the element stands for an empty item and its text drops the ### marker.
            /// </summary>
            private readonly bool _isEmpty;

            /// <summary>
            /// Appended after the marker. A null suffix adds nothing, because concatenating null
            /// with a string yields the string.
            /// </summary>
            private readonly string _suffix;

            /// <summary>
            /// クラスの DbItemDeletedElement のインスタンスを初期化します。
            /// </summary>
            /// <param name="previousElement">前のDBアイテムのエレメント</param>
            /// <param name="isEmpty">空で削除対象がないかどうか</param>
            /// <param name="suffix">削除対象のテキストの後に付ける文字列</param>
            public DbItemDeletedElement(IDbItemElement previousElement, bool isEmpty = false, string suffix = null) : base(previousElement) {
                this._isEmpty = isEmpty;
                this._suffix = suffix;
            }

            #region プロパティ

            /// <summary>
            /// 階層数を取得します。
            /// </summary>
            protected override int LayerCount {
                get {
                    return 0;
                }
            }

            private string Text {
                get {
                    // Examples: empty with no suffix gives an empty string; not empty with no
                    // suffix gives ###; suffix :### gives ###:###; suffix / gives ###/.
                    return (this._isEmpty ? string.Empty : "###") + this._suffix;
                }
            }

            /// <summary>
            /// 入力テキストを取得します。
            /// </summary>
            public override string InputText {
                get {
                    return this.Text;
                }
            }

            /// <summary>
            /// 表示テキストを取得します。
            /// </summary>
            public override string DisplayText {
                get {
                    return this.Text;
                }
            }

            /// <summary>
            /// 保存テキストを取得します。
            /// </summary>
            public override string SaveText {
                get {
                    return this.Text;
                }
            }

            #endregion

            #region CalculationCellDataInfo

            /// <summary>
            /// 計算セル情報を取得します。
            /// </summary>
            /// <returns>計算セル情報</returns>
            public override CellDataInfo GetCellInfo() {
                throw CalculationHelper.ProgramError((this._isEmpty ? "空" : "削除済み") + "項目での GetCellInfo() 呼び出し。");
            }
            #endregion

            #region CalculationValue

            /// <summary>
            /// 計算用の値を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">計算コンテキスト情報</param>
            /// <returns>取得した値</returns>
            public override ICalculationValue GetCalculationValue(IRecord record, CalculationContextInfo info) {
                return CalculationValue.GetEmpty();
            }

            #endregion

            #region ReferenceRecordGetter

            /// <summary>
            /// 参照レコード情報を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">参照レコード情報</param>
            public override void GetReferenceRecordInfo(IRecord record, ReferenceRecordInfo info) {
                throw new NotSupportedException();
            }
            #endregion
        }

        #endregion

        #region DbItemRefRecordsElement

        /// <summary>
        /// 参照テーブルと項目を表すDBアイテムのエレメントです。
        /// </summary>
        private class DbItemRefRecordsElement : AbstractDbItemElement {

            /// <summary>
            /// The reference whose linked record IDs, taken from the root record, form this step's
            /// set of records.
            /// </summary>
            private readonly RefTableAndField _refTableAndField;

            /// <summary>
            /// クラスの DbItemRefRecordsElement のインスタンスを初期化します。
            /// </summary>
            /// <param name="previousElement">前のDBアイテムのエレメント</param>
            /// <param name="refTableAndField">参照テーブルと項目</param>
            public DbItemRefRecordsElement(IDbItemElement previousElement, RefTableAndField refTableAndField) : base(previousElement) {
                this._refTableAndField = refTableAndField;
            }

            #region プロパティ

            /// <summary>
            /// 階層数を取得します。
            /// </summary>
            protected override int LayerCount {
                get {
                    // Adds one layer because the step fans out to several records.
                    return 1;
                }
            }

            /// <summary>
            /// 入力テキストを取得します。
            /// </summary>
            public override string InputText {
                get {
                    // All three texts come from the reference, each rendered in its own expression
                    // format.
                    return this._refTableAndField.GetText(ExpressionFormat.Input);
                }
            }

            /// <summary>
            /// 表示テキストを取得します。
            /// </summary>
            public override string DisplayText {
                get {
                    return this._refTableAndField.GetText(ExpressionFormat.Display);
                }
            }

            /// <summary>
            /// 保存テキストを取得します。
            /// </summary>
            public override string SaveText {
                get {
                    return this._refTableAndField.GetText(ExpressionFormat.Save);
                }
            }

            #endregion

            #region CalculationCellDataInfo

            /// <summary>
            /// 計算セル情報を取得します。
            /// </summary>
            /// <returns>計算セル情報</returns>
            public override CellDataInfo GetCellInfo() {
                // Null-conditional access falls back to TableId.Empty when the reference or its
                // table is missing.
                return CellDataInfo.GetRecord(false, this._refTableAndField?.Table?.Id ?? TableId.Empty, GetFirstElement());
            }

            #endregion

            #region CalculationValue

            /// <summary>
            /// 計算用の値を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">計算コンテキスト情報</param>
            /// <returns>取得した値</returns>
            public override ICalculationValue GetCalculationValue(IRecord record, CalculationContextInfo info) {
                // The link IDs are read from the root of the incoming record, found through
                // GetRootRecord(true), not from the record itself.
                IRootRecord rootRecord = record.GetRootRecord(true);
                var recordIds = this._refTableAndField.GetLinkRefRecordIds(rootRecord);
                int recordIdCount = recordIds.Count;
                // When there are no linked records, the result is the empty value rather than an
                // empty array.
                if (recordIdCount == 0) {
                    return CalculationValue.GetEmpty();
                }
                ICalculationValue[] calculationValues = new ICalculationValue[recordIdCount];
                // At the end of the chain, each linked record ID becomes a value. Otherwise each
                // ID is loaded from the reference table and the rest of the chain is evaluated on
                // that record. For example, three linked IDs followed by a field element give an
                // array of three values, in the order the IDs were returned.
                if (this.NextElement == null) {
                    for (int i = 0; i < recordIdCount; i++) {
                        calculationValues[i] = CalculationValue.Get(recordIds[i]);
                    }
                } else {
                    // Loading through the reference's table means the following elements receive
                    // full records, not IDs.
                    ITable table = this._refTableAndField.Table;
                    for (int i = 0; i < recordIdCount; i++) {
                        IRootRecord valueRecord = table.GetRecord(recordIds[i]);
                        calculationValues[i] = this.NextElement.GetCalculationValue(valueRecord, info);
                    }
                }
                return CalculationValue.Get(calculationValues);
            }

            #endregion

            #region ReferenceRecordGetter

            /// <summary>
            /// 参照レコード情報を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">参照レコード情報</param>
            public override void GetReferenceRecordInfo(IRecord record, ReferenceRecordInfo info) {
                // Mirrors GetCalculationValue. No linked IDs adds nothing. At the end of the chain
                // each linked record is added to info; otherwise the following elements collect
                // from each linked record in turn.
                IRootRecord rootRecord = record.GetRootRecord(true);
                var recordIds = this._refTableAndField.GetLinkRefRecordIds(rootRecord);
                int recordIdCount = recordIds.Count;
                if (recordIdCount == 0) {
                    return;
                }
                ITable table = this._refTableAndField.Table;
                if (this.NextElement == null) {
                    for (int i = 0; i < recordIdCount; i++) {
                        IRootRecord valueRecord = table.GetRecord(recordIds[i]);
                        info.AddItem(record: valueRecord);
                    }
                } else {
                    for (int i = 0; i < recordIdCount; i++) {
                        IRootRecord valueRecord = table.GetRecord(recordIds[i]);
                        this.NextElement.GetReferenceRecordInfo(valueRecord, info);
                    }
                }
            }
            #endregion
        }

        #endregion

        #region DbItemRecordElement

        /// <summary>
        /// テーブルとレコードIDを表すDBアイテムのエレメントです。
        /// </summary>
        private class DbItemRecordElement : AbstractDbItemElement {

            /// <summary>
            /// Table of the one fixed record this step always refers to. The incoming record is not
            /// used by this element.
            /// </summary>
            private readonly ITable _table;

            private readonly RecordId _recordId;

            /// <summary>
            /// クラスの DbItemRecordElement のインスタンスを初期化します。
            /// </summary>
            /// <param name="previousElement">前のDBアイテムのエレメント</param>
            /// <param name="table">テーブル</param>
            /// <param name="recordId">レコードID</param>
            public DbItemRecordElement(IDbItemElement previousElement, ITable table, RecordId recordId) : base(previousElement) {
                this._table = table;
                this._recordId = recordId;
            }

            #region プロパティ

            /// <summary>
            /// 階層数を取得します。
            /// </summary>
            protected override int LayerCount {
                get {
                    return 0;
                }
            }

            /// <summary>
            /// 入力テキストを取得します。
            /// </summary>
            public override string InputText {
                get {
                    return CalculationUtility.GetRecordInputText(this._table, this._recordId);
                }
            }

            /// <summary>
            /// 表示テキストを取得します。
            /// </summary>
            public override string DisplayText {
                get {
                    return this.GetDisplayText();
                }
            }

            /// <summary>
            /// 保存テキストを取得します。
            /// </summary>
            public override string SaveText {
                get {
                    // Concatenates the table ID text and the record ID text with no separator
                    // between them.
                    return this._table.Id.Text + this._recordId.Text;
                }
            }

            #endregion

            #region テキスト関連

            /// <summary>
            /// 表示テキストを取得します。
            /// </summary>
            /// <returns>取得したテキスト</returns>
            private string GetDisplayText() {
                // Formed from the table name, a colon and the record's caption name. For example,
                // a table named Orders and a record captioned A-1 give Orders:A-1.
                string tableName = this._table.Name;
                string captionName = this._table.GetRecord(this._recordId).GetCaptionName();
                return tableName + ":" + captionName;
            }

            #endregion

            #region CalculationCellDataInfo

            /// <summary>
            /// 計算セル情報を取得します。
            /// </summary>
            /// <returns>計算セル情報</returns>
            public override CellDataInfo GetCellInfo() {
                return CellDataInfo.GetRecord(false, this._table.Id, GetFirstElement());
            }

            #endregion

            #region CalculationValue

            /// <summary>
            /// 計算用の値を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">計算コンテキスト情報</param>
            /// <returns>取得した値</returns>
            public override ICalculationValue GetCalculationValue(IRecord record, CalculationContextInfo info) {
                // The incoming record is ignored. The chain continues from the fixed record, and
                // at the end of the chain the value is that record's ID.
                if (NextElement == null) {
                    return CalculationValue.Get(this._recordId);
                }
                IRootRecord nextRecord = this._table.GetRecord(this._recordId);
                return NextElement.GetCalculationValue(nextRecord, info);
            }

            #endregion

            #region ReferenceRecordGetter

            /// <summary>
            /// 参照レコード情報を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">参照レコード情報</param>
            public override void GetReferenceRecordInfo(IRecord record, ReferenceRecordInfo info) {
                // The fixed record is loaded before the end check. It is then either added to info
                // or handed to the following elements.
                IRootRecord nextRecord = this._table.GetRecord(this._recordId);
                if (NextElement == null) {
                    info.AddItem(record: nextRecord);
                } else {
                    this.NextElement.GetReferenceRecordInfo(nextRecord, info);
                }
            }
            #endregion
        }

        #endregion

        #region DbItemParentBandElement

        /// <summary>
        /// 親帳票を表すDBアイテムのエレメントです。
        /// </summary>
        private class DbItemParentBandElement : AbstractDbItemElement {

            /// <summary>
            /// True steps to the root record and false steps to the parent record; the texts follow
            /// the same choice.
            /// </summary>
            private readonly bool _toRoot;

            /// <summary>
            /// Stored when the element is built, and negated to form the first argument of the cell
            /// info.
            /// </summary>
            private readonly bool _isRootBand;

            /// <summary>
            /// ID of the band's table, or TableId.Empty when the band has no table.
            /// </summary>
            private readonly TableId _linkTableId;

            /// <summary>
            /// クラスの DbItemParentBandElement のインスタンスを初期化します。
            /// </summary>
            /// <param name="previousElement">前のDBアイテムのエレメント</param>
            /// <param name="toRoot">親パーツか根パーツに対応しているかどうか</param>
            /// <param name="isRootBand">根パーツかどうか</param>
            /// <param name="linkTableId">リンク元のテーブルID</param>
            public DbItemParentBandElement(IDbItemElement previousElement, bool toRoot, bool isRootBand, TableId linkTableId) : base(previousElement) {
                this._toRoot = toRoot;
                this._isRootBand = isRootBand;
                this._linkTableId = linkTableId;
            }

            #region プロパティ

            /// <summary>
            /// 階層数を取得します。
            /// </summary>
            protected override int LayerCount {
                get {
                    // Moving up the hierarchy adds no layer.
                    return 0;
                }
            }

            /// <summary>
            /// 入力テキストを取得します。
            /// </summary>
            public override string InputText {
                get {
                    return this.GetText();
                }
            }

            /// <summary>
            /// 表示テキストを取得します。
            /// </summary>
            public override string DisplayText {
                get {
                    return this.GetText();
                }
            }

            /// <summary>
            /// 保存テキストを取得します。
            /// </summary>
            public override string SaveText {
                get {
                    return this.GetText();
                }
            }

            #endregion

            #region テキスト関連

            /// <summary>
            /// テキストを取得します。
            /// </summary>
            /// <returns>取得したテキスト</returns>
            private string GetText() {
                // All three texts use this method: the parent-band input text when _toRoot is
                // false, and the root-band text otherwise.
                if (!this._toRoot) {
                    return CalculationUtility.GetParentBandInputText();
                }
                return CalculationUtility.GetRootBandInputText();
            }

            #endregion

            #region CalculationCellDataInfo

            /// <summary>
            /// 計算セル情報を取得します。
            /// </summary>
            /// <returns>計算セル情報</returns>
            public override CellDataInfo GetCellInfo() {
                // Passes true when the band is not the root band, together with the stored table
                // ID and the head of the chain.
                return CellDataInfo.GetRecord(!this._isRootBand, this._linkTableId, GetFirstElement());
            }

            #endregion

            #region CalculationValue

            /// <summary>
            /// 計算用の値を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">計算コンテキスト情報</param>
            /// <returns>取得した値</returns>
            public override ICalculationValue GetCalculationValue(IRecord record, CalculationContextInfo info) {
                // At the end of the chain, the value is the ID of the incoming record's root,
                // whichever target _toRoot selects. Otherwise the chain continues from the parent
                // record or from the root record.
                if (NextElement == null) {
                    return CalculationValue.Get(record.GetRootRecord(true).Id);
                }
                IRecord nextRecord;
                if (!this._toRoot) {
                    nextRecord = record.GetParentRecord();
                } else {
                    IRecord rootRecord = record.GetRootRecord(true);
                    nextRecord = rootRecord;
                }
                return NextElement.GetCalculationValue(nextRecord, info);
            }

            #endregion

            #region ReferenceRecordGetter

            /// <summary>
            /// 参照レコード情報を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">参照レコード情報</param>
            public override void GetReferenceRecordInfo(IRecord record, ReferenceRecordInfo info) {
                // At the end of the chain the incoming record itself is added, not its parent or
                // root. Otherwise the same parent-or-root choice as GetCalculationValue is made
                // before continuing.
                if (NextElement == null) {
                    info.AddItem(record: record);
                    return;
                }
                IRecord nextRecord;
                if (!this._toRoot) {
                    nextRecord = record.GetParentRecord();
                } else {
                    IRecord rootRecord = record.GetRootRecord(true);
                    nextRecord = rootRecord;
                }
                this.NextElement.GetReferenceRecordInfo(nextRecord, info);
            }
            #endregion
        }

        #endregion

        #region DbItemSelfBandElement

        /// <summary>
        /// 自パートを表すDBアイテムのエレメントです。
        /// </summary>
        private class DbItemSelfBandElement : AbstractDbItemElement {

            /// <summary>
            /// Same stored values as in the parent band element: the root flag, used for the cell
            /// info, and the band's table ID.
            /// </summary>
            private readonly bool _isRootBand;

            private readonly TableId _linkTableId;

            /// <summary>
            /// クラスの DbItemSelfBandElement のインスタンスを初期化します。
            /// </summary>
            /// <param name="previousElement">前のDBアイテムのエレメント</param>
            /// <param name="isRootBand">根パーツかどうか</param>
            /// <param name="linkTableId">リンク元のテーブルID</param>
            public DbItemSelfBandElement(IDbItemElement previousElement, bool isRootBand, TableId linkTableId) : base(previousElement) {
                _isRootBand = isRootBand;
                _linkTableId = linkTableId;
            }

            #region プロパティ

            /// <summary>
            /// 階層数を取得します。
            /// </summary>
            protected override int LayerCount {
                get {
                    return 0;
                }
            }

            /// <summary>
            /// 入力テキストを取得します。
            /// </summary>
            public override string InputText {
                // The own-band step writes nothing into the expression text, so all three of its
                // texts are empty.
                get {
                    return string.Empty;
                }
            }

            /// <summary>
            /// 表示テキストを取得します。
            /// </summary>
            public override string DisplayText {
                get {
                    return string.Empty;
                }
            }

            /// <summary>
            /// 保存テキストを取得します。
            /// </summary>
            public override string SaveText {
                get {
                    return string.Empty;
                }
            }

            #endregion

            #region CalculationCellDataInfo

            /// <summary>
            /// 計算セル情報を取得します。
            /// </summary>
            /// <returns>計算セル情報</returns>
            public override CellDataInfo GetCellInfo() {
                return CellDataInfo.GetRecord(!this._isRootBand, this._linkTableId, GetFirstElement());
            }

            #endregion

            #region CalculationValue

            /// <summary>
            /// 計算用の値を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">計算コンテキスト情報</param>
            /// <returns>取得した値</returns>
            public override ICalculationValue GetCalculationValue(IRecord record, CalculationContextInfo info) {
                // The record is passed on unchanged. Only at the end of the chain does this step
                // produce a value: the ID of the record's root.
                if (NextElement == null) {
                    return CalculationValue.Get(record.GetRootRecord(true).Id);
                }
                return this.NextElement.GetCalculationValue(record, info);
            }

            #endregion

            #region ReferenceRecordGetter

            /// <summary>
            /// 参照レコード情報を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">参照レコード情報</param>
            public override void GetReferenceRecordInfo(IRecord record, ReferenceRecordInfo info) {
                // At the end of the chain the incoming record is added; otherwise it is passed
                // through unchanged.
                if (NextElement == null) {
                    info.AddItem(record: record);
                    return;
                }
                NextElement.GetReferenceRecordInfo(record, info);
            }
            #endregion
        }

        #endregion

        #region DbItemChildBandElement

        /// <summary>
        /// 子パートを表すDBアイテムのエレメントです。
        /// </summary>
        private class DbItemChildBandElement : AbstractDbItemElement {

            /// <summary>
            /// The band whose ID selects the child table of the incoming record.
            /// </summary>
            private readonly IBand _childBand;

            /// <summary>
            /// クラスの DbItemChildBandElement のインスタンスを初期化します。
            /// </summary>
            /// <param name="previousElement">前のDBアイテムのエレメント</param>
            /// <param name="childBand">子パート</param>
            public DbItemChildBandElement(IDbItemElement previousElement, IBand childBand) : base(previousElement) {
                this._childBand = childBand;
            }

            #region プロパティ

            /// <summary>
            /// 階層数を取得します。
            /// </summary>
            protected override int LayerCount {
                get {
                    // Adds one layer because the step fans out to each child record.
                    return 1;
                }
            }

            /// <summary>
            /// 入力テキストを取得します。
            /// </summary>
            public override string InputText {
                get {
                    // The display text is the band name plus a slash, and the save text is the
                    // band ID text plus a slash. The input text comes from CalculationUtility.
                    return CalculationUtility.GetChildBandInputText(this._childBand.Name, false);
                }
            }

            /// <summary>
            /// 表示テキストを取得します。
            /// </summary>
            public override string DisplayText {
                get {
                    return this._childBand.Name + "/";
                }
            }

            /// <summary>
            /// 保存テキストを取得します。
            /// </summary>
            public override string SaveText {
                get {
                    return this._childBand.Id.Text + "/";
                }
            }

            #endregion

            #region CalculationCellDataInfo

            /// <summary>
            /// 計算セル情報を取得します。
            /// </summary>
            /// <returns>計算セル情報</returns>
            public override CellDataInfo GetCellInfo() {
                // Always passes true, along with the child band's table ID, or TableId.Empty when
                // the band has no table.
                return CellDataInfo.GetRecord(true, this._childBand?.GetTable()?.Id ?? TableId.Empty, GetFirstElement());
            }

            #endregion

            #region CalculationValue

            /// <summary>
            /// 計算用の値を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">計算コンテキスト情報</param>
            /// <returns>取得した値</returns>
            public override ICalculationValue GetCalculationValue(IRecord record, CalculationContextInfo info) {
                // No child table gives the empty value. A child table with no records instead
                // gives an empty array value.
                IChildTable childTable = record.GetChildTable(this._childBand.Id);
                if (childTable == null) {
                    return CalculationValue.GetEmpty();
                }
                int count = childTable.GetRecordCount();
                ICalculationValue[] calculationValues = new ICalculationValue[count];
                // At the end of the chain, every entry is the same value: the root ID of the
                // incoming record. Three child records therefore give three copies of that ID.
                // Otherwise each child record, taken by index, is evaluated by the rest of the
                // chain.
                if (NextElement == null) {
                    RecordId recordId = record.GetRootRecord(true).Id;
                    for (int i = 0; i < count; i++) {
                        calculationValues[i] = CalculationValue.Get(recordId);
                    }
                } else {
                    for (int i = 0; i < count; i++) {
                        var recordIn = childTable.GetRecord(i);
                        calculationValues[i] = NextElement.GetCalculationValue(recordIn, info);
                    }
                }
                return CalculationValue.Get(calculationValues);
            }

            #endregion

            #region ReferenceRecordGetter

            /// <summary>
            /// 参照レコード情報を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">参照レコード情報</param>
            public override void GetReferenceRecordInfo(IRecord record, ReferenceRecordInfo info) {
                // Mirrors GetCalculationValue, except at the end of the chain: there the incoming
                // record is added once, and only when the child table has at least one record.
                IChildTable childTable = record.GetChildTable(this._childBand.Id);
                if (childTable == null) {
                    return;
                }
                int count = childTable.GetRecordCount();
                if (NextElement == null) {
                    if (count > 0) {
                        info.AddItem(record: record);
                    }
                } else {
                    for (int i = 0; i < count; i++) {
                        IRecord recordIn = childTable.GetRecord(i);
                        NextElement.GetReferenceRecordInfo(recordIn, info);
                    }
                }
            }

            #endregion
        }

        #endregion

        #region DbItemFieldElement

        /// <summary>
        /// 項目を表すDBアイテムのエレメントです。
        /// </summary>
        private class DbItemFieldElement : AbstractDbItemElement {

            private readonly IField _field;

            /// <summary>
            /// Target table of a link field, resolved in the constructor. It stays null for fields
            /// that are not links.
            /// </summary>
            private readonly ITable _linkTable;

            /// <summary>
            /// Formatter for text values, taken from the field. CompletedOverride clears it when
            /// the option asks for no formatting, which selects the unformatted converters.
            /// </summary>
            private Func<string, string> _displayShortTextFunc;

            /// <summary>
            /// Chosen in CompletedOverride. It is null until Completed has run, so
            /// GetCalculationValue can only be used after Completed.
            /// </summary>
            private Func<object, ICalculationValue> _cellToCalculationValueFunc;

            /// <summary>
            /// Option received in CompletedOverride and passed on to the cell info.
            /// </summary>
            private DbItemOption _option;

            /// <summary>
            /// クラスの DbItemFieldElement のインスタンスを初期化します。
            /// </summary>
            /// <param name="previousElement">前のDBアイテムのエレメント</param>
            /// <param name="field">項目</param>
            public DbItemFieldElement(IDbItemElement previousElement, IField field) : base(previousElement) {
                this._field = field;
                this._displayShortTextFunc = field.GetDisplayShortTextFunc();
                // IsLink(true) decides whether a link table is looked up, through the field's
                // database, using the link table ID from the field's link info.
                if (field.IsLink(true)) {
                    this._linkTable = field.GetDatabase().GetTable(field.LinkInfo.LinkTableId);
                }
            }

            #region プロパティ

            /// <summary>
            /// 階層数を取得します。
            /// </summary>
            protected override int LayerCount {
                get {
                    // A multi-value field adds one layer, since its cell holds an array.
                    return this._field.IsMultiValue ? 1 : 0;
                }
            }

            /// <summary>
            /// 入力テキストを取得します。
            /// </summary>
            public override string InputText {
                get {
                    // The input and save texts come from CalculationUtility. The display text is
                    // the bare field name, with null shown as an empty string.
                    return CalculationUtility.GetFieldInputText(this._field.Name, false);
                }
            }

            /// <summary>
            /// 表示テキストを取得します。
            /// </summary>
            public override string DisplayText {
                get {
                    return this._field.Name ?? string.Empty;
                }
            }

            /// <summary>
            /// 保存テキストを取得します。
            /// </summary>
            public override string SaveText {
                get {
                    return CalculationUtility.GetFieldSaveText(this._field);
                }
            }

            /// <summary>
            /// 項目を取得します。
            /// </summary>
            public override IField Field {
                get {
                    return this._field;
                }
            }

            #endregion

            #region CalculationCellDataInfo

            /// <summary>
            /// 計算セル情報を取得します。
            /// </summary>
            /// <returns>計算セル情報</returns>
            public override CellDataInfo GetCellInfo() {
                // Built from the field, the head of the chain and the option. The option is null
                // until Completed has run.
                IDbItemElement firstElement = this.GetFirstElement();
                return CellDataInfo.Get(this._field, firstElement, this._option);
            }

            #endregion

            #region CalculationValue

            /// <summary>
            /// 計算用の値を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">計算コンテキスト情報</param>
            /// <returns>取得した値</returns>
            public override ICalculationValue GetCalculationValue(IRecord record, CalculationContextInfo info) {
                // The cell is read through GetImplRecord and GetCellOrError. A null cell yields
                // the empty value without calling the converter; any other cell goes to the
                // converter chosen in CompletedOverride.
                object cell = record.GetImplRecord().GetCellOrError(this._field.Id);
                if (cell == null) {
                    return CalculationValue.GetEmpty();
                }
                return this._cellToCalculationValueFunc(cell);
            }

            #endregion

            #region ReferenceRecordGetter

            /// <summary>
            /// 参照レコード情報を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">参照レコード情報</param>
            public override void GetReferenceRecordInfo(IRecord record, ReferenceRecordInfo info) {
                // At the end of the chain, the record is added together with this field. With
                // following elements, text, number and date fields throw NotSupportedException
                // before the record is read; this is how SupportsReferenceRecordInfo detects them
                // with a null record. Link fields follow their linked records.
                var actualDataType = this._field.GetActualDataType();
                if (NextElement == null) {
                    info.AddItem(record: record, field: this._field);
                    return;
                }
                switch (actualDataType) {
                    case DataType.ShortText:
                    case DataType.LongText:
                    case DataType.Number:
                    case DataType.DateTime:
                        throw new NotSupportedException();
                    case DataType.TableLink:
                    case DataType.AutoLink:
                        // Reads the cell with GetCell, not GetCellOrError as GetCalculationValue
                        // does. A multi-value link must hold a RecordId array and a single link a
                        // RecordId; any other content adds nothing. A single ID is wrapped in a
                        // one-element array so both cases share the private overload.
                        object cell = record.GetCell(this._field.Id);
                        if (this._field.IsMultiValue) {
                            var linkRecordIds = cell as RecordId[];
                            if (linkRecordIds == null) {
                                return;
                            }
                            this.GetReferenceRecordInfo(linkRecordIds, info);
                        } else {
                            if (!(cell is RecordId)) {
                                return;
                            }
                            this.GetReferenceRecordInfo(new[] { (RecordId)cell }, info);
                        }
                        break;
                    default:
                        // Data types other than the listed ones throw ArgumentOutOfRangeException.
                        throw new ArgumentOutOfRangeException(nameof(actualDataType), actualDataType, null);
                }
            }

            /// <summary>
            /// Loads each linked ID from the link table and lets the next element collect from that
            /// record, in the array's order.
            /// </summary>
            private void GetReferenceRecordInfo(RecordId[] linkRecordIds, ReferenceRecordInfo info) {
                foreach (var id in linkRecordIds) {
                    IRootRecord linkRecord = this._linkTable.GetRecord(id);
                    NextElement.GetReferenceRecordInfo(linkRecord, info);
                }
            }
            #endregion

            #region 他メソッド

            /// <summary>
            /// DBアイテムのエレメントが完成したときの処理を行います。
            /// </summary>
            /// <param name="option">DBアイテムのオプション</param>
            protected override void CompletedOverride(DbItemOption option) {
                // Order matters here. The formatter is cleared before the converter is chosen,
                // because the choice between formatted and unformatted text converters reads it.
                // The choice also reads NextElement, so the chain after this element must already
                // be complete when Completed runs.
                this._option = option;
                if (option.NotFormat) {
                    this._displayShortTextFunc = null;
                }
                this._cellToCalculationValueFunc = GetCellToCalculationValueFunc();
            }

            /// <summary>
            /// セルを計算用の値に変換するメソッドを取得します。
            /// </summary>
            /// <returns>取得したメソッド</returns>
            private Func<object, ICalculationValue> GetCellToCalculationValueFunc() {
                // Chooses the converter by position in the chain, multi-value flag, data type and
                // formatter. For example, at the end of the chain a single-value number field gets
                // GetCellCalculationValueDouble, and a multi-value text field with a formatter
                // gets GetArrayCalculationValueStringWithFormat.
                var actualDataType = this._field.GetActualDataType();
                if (NextElement == null) {
                    // At the end of the chain, multi-value fields get array converters that turn
                    // each entry into one value, and single-value fields get cell converters.
                    if (this._field.IsMultiValue) {
                        switch (actualDataType) {
                            case DataType.ShortText:
                            case DataType.LongText:
                                // Text fields use the formatting variants only when a formatter is
                                // still present after CompletedOverride.
                                if (this._displayShortTextFunc == null) {
                                    return GetArrayCalculationValueString;
                                } else {
                                    return this.GetArrayCalculationValueStringWithFormat;
                                }
                            case DataType.Number:
                                return GetArrayCalculationValueDouble;
                            case DataType.DateTime:
                                return GetArrayCalculationValueDateTime;
                            case DataType.TableLink:
                            case DataType.AutoLink:
                                return GetArrayCalculationValueRecordId;
                            default:
                                throw new ArgumentOutOfRangeException(nameof(actualDataType), actualDataType, null);
                        }
                    } else {
                        switch (actualDataType) {
                            case DataType.ShortText:
                            case DataType.LongText:
                                if (this._displayShortTextFunc == null) {
                                    return GetCellCalculationValueString;
                                } else {
                                    return this.GetCellCalculationValueStringWidthFormat;
                                }
                            case DataType.Number:
                                return GetCellCalculationValueDouble;
                            case DataType.DateTime:
                                return GetCellCalculationValueDateTime;
                            case DataType.TableLink:
                            case DataType.AutoLink:
                                return GetCellCalculationValueRecordId;
                            default:
                                throw new ArgumentOutOfRangeException(nameof(actualDataType), actualDataType, null);
                        }
                    }
                } else {
                    // With following elements, only links have anything to follow; text, number
                    // and date cells give the empty value. The link converters read NextElement
                    // and _linkTable when invoked, and pass a null context to the following
                    // elements.
                    switch (actualDataType) {
                        case DataType.ShortText:
                        case DataType.LongText:
                        case DataType.Number:
                        case DataType.DateTime:
                            return cell => CalculationValue.GetEmpty();
                        case DataType.TableLink:
                        case DataType.AutoLink:
                            if (this._field.IsMultiValue) {
                                return cell => GetArrayCalculationValueNextLink(cell, NextElement, this._linkTable);
                            }
                            return cell => GetCellCalculationValueNextLink(cell, NextElement, this._linkTable);
                        default:
                            throw new ArgumentOutOfRangeException(nameof(actualDataType), actualDataType, null);
                    }
                }
            }

            #region セルから取得

            /// <summary>
            /// セルから次を取得して、計算用の値を取得します。
            /// </summary>
            /// <param name="cell">セル</param>
            /// <param name="nextElement">次のエレメント</param>
            /// <param name="linkTable">リンク先のテーブル</param>
            /// <returns>取得した値</returns>
            private static ICalculationValue GetCellCalculationValueNextLink(object cell, IDbItemElement nextElement, ITable linkTable) {
                // A cell that is not a RecordId gives the empty value. Otherwise the linked record
                // is evaluated by the next element with a null context.
                if (!(cell is RecordId)) {
                    return CalculationValue.GetEmpty();
                }
                RecordId recordId = (RecordId)cell;
                IRootRecord record = linkTable.GetRecord(recordId);
                return nextElement.GetCalculationValue(record, null);
            }

            /// <summary>
            /// セルの配列から次を配列で取得して、計算用の値を取得します。
            /// </summary>
            /// <param name="cell">セル</param>
            /// <param name="nextElement">次のエレメント</param>
            /// <param name="linkTable">リンク先のテーブル</param>
            /// <returns>取得した値</returns>
            private static ICalculationValue GetArrayCalculationValueNextLink(object cell, IDbItemElement nextElement, ITable linkTable) {
                // A cell that is not a RecordId array gives the empty value. Otherwise each ID
                // maps to one result in the same position, so two linked IDs give a two-entry
                // array.
                RecordId[] linkRecordIds = cell as RecordId[];
                if (linkRecordIds == null) {
                    return CalculationValue.GetEmpty();
                }
                ICalculationValue[] calculationValues = new ICalculationValue[linkRecordIds.Length];
                for (int i = 0; i < linkRecordIds.Length; i++) {
                    var linkRecordId = linkRecordIds[i];
                    var linkRecord = linkTable.GetRecord(linkRecordId);
                    calculationValues[i] = nextElement.GetCalculationValue(linkRecord, null);
                }
                return CalculationValue.Get(calculationValues);
            }

            /// <summary>
            /// セルから取得した文字列を元に計算用の値を取得します。
            /// </summary>
            /// <param name="cell">セル</param>
            /// <returns>取得した値</returns>
            private ICalculationValue GetCellCalculationValueStringWidthFormat(object cell) {
                // Applies the field's formatter to the string before wrapping it. A non-string
                // cell gives the empty value.
                return GetCellCalculationValue<string>(cell, str => CalculationValue.Get(this._displayShortTextFunc(str)));
            }

            /// <summary>
            /// セルから取得した文字列を元に計算用の値を取得します。
            /// </summary>
            /// <param name="cell">セル</param>
            /// <returns>取得した値</returns>
            private static ICalculationValue GetCellCalculationValueString(object cell) {
                // The unformatted converters differ only in the type they require. A cell of
                // another type, such as a double in a text field, gives the empty value.
                return GetCellCalculationValue<string>(cell, CalculationValue.Get);
            }

            /// <summary>
            /// セルから取得した小数を元に計算用の値を取得します。
            /// </summary>
            /// <param name="cell">セル</param>
            /// <returns>取得した値</returns>
            private static ICalculationValue GetCellCalculationValueDouble(object cell) {
                return GetCellCalculationValue<double>(cell, CalculationValue.Get);
            }

            /// <summary>
            /// セルから取得した日時を元に計算用の値を取得します。
            /// </summary>
            /// <param name="cell">セル</param>
            /// <returns>取得した値</returns>
            private static ICalculationValue GetCellCalculationValueDateTime(object cell) {
                return GetCellCalculationValue<DateTime>(cell, CalculationValue.Get);
            }

            /// <summary>
            /// セルから取得したレコードIDを元に計算用の値を取得します。
            /// </summary>
            /// <param name="cell">セル</param>
            /// <returns>取得した値</returns>
            private static ICalculationValue GetCellCalculationValueRecordId(object cell) {
                return GetCellCalculationValue<RecordId>(cell, CalculationValue.Get);
            }

            /// <summary>
            /// セルの配列から取得した文字列の配列を元に計算用の値を取得します。
            /// </summary>
            /// <param name="cell">セル</param>
            /// <returns>取得した値</returns>
            private ICalculationValue GetArrayCalculationValueStringWithFormat(object cell) {
                // Formats each array entry with the field's formatter before wrapping it.
                return GetArrayCalculationValue<string>(cell, str => CalculationValue.Get(this._displayShortTextFunc(str)));
            }

            /// <summary>
            /// セルの配列から取得した文字列の配列を元に計算用の値を取得します。
            /// </summary>
            /// <param name="cell">セル</param>
            /// <returns>取得した値</returns>
            private static ICalculationValue GetArrayCalculationValueString(object cell) {
                return GetArrayCalculationValue<string>(cell, CalculationValue.Get);
            }

            /// <summary>
            /// セルの配列から取得した小数の配列を元に計算用の値を取得します。
            /// </summary>
            /// <param name="cell">セル</param>
            /// <returns>取得した値</returns>
            private static ICalculationValue GetArrayCalculationValueDouble(object cell) {
                return GetArrayCalculationValue<double>(cell, CalculationValue.Get);
            }

            /// <summary>
            /// セルの配列から取得した日時の配列を元に計算用の値を取得します。
            /// </summary>
            /// <param name="cell">セル</param>
            /// <returns>取得した値</returns>
            private static ICalculationValue GetArrayCalculationValueDateTime(object cell) {
                return GetArrayCalculationValue<DateTime>(cell, CalculationValue.Get);
            }

            /// <summary>
            /// セルの配列から取得したレコードIDの配列を元に計算用の値を取得します。
            /// </summary>
            /// <param name="cell">セル</param>
            /// <returns>取得した値</returns>
            private static ICalculationValue GetArrayCalculationValueRecordId(object cell) {
                return GetArrayCalculationValue<RecordId>(cell, CalculationValue.Get);
            }

            #endregion

            /// <summary>
            /// セルから取得した値を元に計算用の値を取得します。
            /// </summary>
            /// <typeparam name="T">値の型</typeparam>
            /// <param name="cell">セル</param>
            /// <param name="getFunc">計算用の値を取得するメソッド</param>
            /// <returns>取得した値</returns>
            private static ICalculationValue GetCellCalculationValue<T>(object cell, Func<T, ICalculationValue> getFunc) {
                // A null cell or a cell of another type gives the empty value. For example, a
                // string cell given T double yields the empty value rather than being parsed.
                if (!(cell is T)) {
                    return CalculationValue.GetEmpty();
                }
                return getFunc((T)cell);
            }

            /// <summary>
            /// セルの配列から取得した値の配列を元に計算用の値を取得します。
            /// </summary>
            /// <typeparam name="T">値の型</typeparam>
            /// <param name="cell">セル</param>
            /// <param name="getFunc">計算用の値を取得するメソッド</param>
            /// <returns>取得した値</returns>
            private static ICalculationValue GetArrayCalculationValue<T>(object cell, Func<T, ICalculationValue> getFunc) {
                // For value types, the as cast needs an array of exactly this element type: an
                // object array holding doubles gives the empty value for T double. The result has
                // the same length as the input, so an empty array gives an empty array value.
                T[] values = cell as T[];
                if (values == null) {
                    return CalculationValue.GetEmpty();
                }
                ICalculationValue[] calculationValues = new ICalculationValue[values.Length];
                for (int i = 0; i < values.Length; i++) {
                    calculationValues[i] = getFunc(values[i]);
                }
                return CalculationValue.Get(calculationValues);
            }

            /// <summary>
            /// スキーマ式のタイミングエラーなら失敗にします。
            /// </summary>
            /// <param name="cell">セル</param>
            [Conditional("DEBUG")]
            private static void SchemaTimingFail(object cell) {
            }
            #endregion

        }

        #endregion

        #region DbItemInfoElement

        /// <summary>
        /// 情報を表すDBアイテムのエレメントです。
        /// </summary>
        private class DbItemInfoElement : AbstractDbItemElement {

            /// <summary>
            /// The name as given, used unchanged for all three texts.
            /// </summary>
            private readonly string _infoName;

            /// <summary>
            /// Data type of the value this element produces, passed to the cell info.
            /// </summary>
            private readonly DataType _dataType;

            /// <summary>
            /// Evaluator chosen by name in the constructor.
            /// </summary>
            private readonly Func<IRecord, CalculationContextInfo, ICalculationValue> _getCalculationValueFunc;

            /// <summary>
            /// Set only for record-name when the table's schema has a caption field. Whether it is
            /// present decides whether reference records are supported.
            /// </summary>
            private readonly ReferenceRecordAccessor _referenceRecordAccessor;

            /// <summary>
            /// Caption field used when collecting reference records for record-name.
            /// </summary>
            private readonly IField _referenceField;

            /// <summary>
            /// クラスの DbItemInfoElement のインスタンスを初期化します。
            /// </summary>
            /// <param name="infoName">情報名</param>
            /// <param name="table">テーブル</param>
            public DbItemInfoElement(string infoName, ITable table) : base(null) {
                // Each known name fixes the data type and the evaluator. Any other name throws
                // ArgumentException, which GetInfoElement turns into null.
                switch (infoName) {
                    case "table-name":
                        this._dataType = DataType.ShortText;
                        this._getCalculationValueFunc = GetTableName;
                        break;
                    case "record-name":
                            this._dataType = DataType.ShortText;
                            this._getCalculationValueFunc = GetRecordName;
                            // The caption field is looked up through null-conditional access, so a
                            // null table or schema leaves both the field and the accessor null.
                            this._referenceField = table?.Schema?.GetCaptionField();
                            if (this._referenceField != null) {
                                this._referenceRecordAccessor = GetReferenceRecordAccessor(table, this._referenceField);
                            }
                        break;
                    case "template-name":
                        this._dataType = DataType.ShortText;
                        this._getCalculationValueFunc = GetTemplateName;
                        break;
                    case "output-record-no":
                        this._dataType = DataType.Number;
                        this._getCalculationValueFunc = GetOutputRecordNo;
                        break;
                    case "output-record-count":
                        this._dataType = DataType.Number;
                        this._getCalculationValueFunc = GetOutputRecordCount;
                        break;
                    default:
                        throw new ArgumentException();
                }
                this._infoName = infoName;
            }

            #region プロパティ

            /// <summary>
            /// 階層数を取得します。
            /// </summary>
            protected override int LayerCount {
                get {
                    return 0;
                }
            }

            /// <summary>
            /// 入力テキストを取得します。
            /// </summary>
            public override string InputText {
                get {
                    return this._infoName;
                }
            }

            /// <summary>
            /// 表示テキストを取得します。
            /// </summary>
            public override string DisplayText {
                get {
                    return this._infoName;
                }
            }

            /// <summary>
            /// 保存テキストを取得します。
            /// </summary>
            public override string SaveText {
                get {
                    return this._infoName;
                }
            }

            private ReferenceRecordAccessor GetReferenceRecordAccessor(ITable table, IField field) {
                // The accessor receives this element's GetReferenceRecordInfo as its callback,
                // together with the table ID and the caption field ID.
                return new ReferenceRecordAccessor(table.Id, field.Id, GetReferenceRecordInfo);
            }

            #endregion

            #region CalculationCellDataInfo

            /// <summary>
            /// 計算セル情報を取得します。
            /// </summary>
            /// <returns>計算セル情報</returns>
            public override CellDataInfo GetCellInfo() {
                // Only the data type and the accessor, which may be null, go into the cell info.
                return CellDataInfo.Get(this._dataType, referenceRecordAccessor: this._referenceRecordAccessor);
            }

            #endregion

            #region CalculationValue

            /// <summary>
            /// 計算用の値を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">計算コンテキスト情報</param>
            /// <returns>取得した値</returns>
            public override ICalculationValue GetCalculationValue(IRecord record, CalculationContextInfo info) {
                // Dispatches to the evaluator chosen in the constructor; the record and context
                // are passed through unchanged.
                return this._getCalculationValueFunc(record, info);
            }

            #region テーブル名

            /// <summary>
            /// テーブル名を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">計算コンテキスト情報</param>
            /// <returns>取得したテーブル名</returns>
            private static ICalculationValue GetTableName(IRecord record, CalculationContextInfo info) {
                // Uses the table of the incoming record, not the table passed to the constructor.
                return CalculationValue.Get(record.GetTable().Name);
            }

            #endregion

            #region レコード名

            /// <summary>
            /// レコード名を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">計算コンテキスト情報</param>
            /// <returns>取得したレコード名</returns>
            private static ICalculationValue GetRecordName(IRecord record, CalculationContextInfo info) {
                return CalculationValue.Get(record.GetCaptionName());
            }

            #endregion

            #region テンプレート名

            /// <summary>
            /// テンプレート名を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">計算コンテキスト情報</param>
            /// <returns>取得したテンプレート名</returns>
            private static ICalculationValue GetTemplateName(IRecord record, CalculationContextInfo info) {
                // With a null context, the name passed on is null.
                return CalculationValue.Get(info?.TemplateName);
            }

            #endregion

            #region 帳票番号

            /// <summary>
            /// 出力中の帳票番号を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">計算コンテキスト情報</param>
            /// <returns>取得した帳票番号</returns>
            private static ICalculationValue GetOutputRecordNo(IRecord record, CalculationContextInfo info) {
                // The lifted comparison is false when info is null. So a missing context and a
                // negative number both give the empty value, while 0 gives 0 and 3 gives 3.
                if (info?.OutputRecordNo >= 0) {
                    return CalculationValue.Get(info.OutputRecordNo);
                }
                return CalculationValue.GetEmpty();
            }

            #endregion

            #region 出力帳票数

            /// <summary>
            /// 出力帳票数を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">計算コンテキスト情報</param>
            /// <returns>取得した出力帳票数</returns>
            private static ICalculationValue GetOutputRecordCount(IRecord record, CalculationContextInfo info) {
                // Same rule as for the record number: a null context or a negative count gives the
                // empty value.
                if (info?.OutputRecordCount >= 0) {
                    return CalculationValue.Get(info.OutputRecordCount);
                }
                return CalculationValue.GetEmpty();
            }

            #endregion

            #endregion

            #region ReferenceRecordGetter

            /// <summary>
            /// 参照レコード情報を取得します。
            /// </summary>
            /// <param name="record">基になるレコード</param>
            /// <param name="info">参照レコード情報</param>
            public override void GetReferenceRecordInfo(IRecord record, ReferenceRecordInfo info) {
                // Supported only when the accessor was built, that is, for record-name with a
                // caption field. The record is then added with that field.
                if (this._referenceRecordAccessor == null) {
                    throw new NotSupportedException();
                }
                info.AddItem(record, this._referenceField);
            }
            #endregion
        }

        #endregion

    }
}
