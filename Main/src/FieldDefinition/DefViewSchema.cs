using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using DataStructure;
using DataStructure.Calculation;

namespace Main.FieldDefinition
{
    /// <summary>
    /// フィールド定義画面での、テーブル全体のビュー情報です。
    /// 階層ツリーのデータソースとして、ルートのバンドビューだけを列挙します。
    /// </summary>
    public class DefViewSchema : IEnumerable<DefViewBand>, INotifyCollectionChanged
    {
        /// <summary>
        /// 編集中のスキーマ
        /// </summary>
        public ISchema Schema { get; }

        /// <summary>
        /// 参照テーブル情報に使う辞書
        /// </summary>
        public RefTableDictionary RefTableDictionary { get; }

        /// <summary>
        /// ルートのバンドビュー
        /// </summary>
        public DefViewRootBand RootViewBand { get; }

        /// <summary>
        /// 編集中のテーブル
        /// </summary>
        public ITable Table => Schema.Table;

        /// <summary>
        /// 新規のテーブルか
        /// </summary>
        public bool IsNewTable => Table.Id.IsEmpty;

        public event NotifyCollectionChangedEventHandler CollectionChanged;

        /// <summary>
        /// <paramref name="schema"/> を編集するビュー情報を作成します。
        /// </summary>
        /// <param name="schema">編集するスキーマ</param>
        /// <param name="refTableDictionary">参照テーブル情報に使う辞書</param>
        public DefViewSchema(ISchema schema, RefTableDictionary refTableDictionary)
        {
            Schema = schema;
            RefTableDictionary = refTableDictionary;
            RootViewBand = new DefViewRootBand(schema.RootBand, schema.CaptionFieldId, this);
        }

        /// <summary>
        /// 階層の追加や削除をツリーに知らせます。
        /// </summary>
        public void NotifyCollectionChanged()
        {
            CollectionChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }

        /// <summary>
        /// 指定のバンドIDのバンドビューを取得します。なければ <see langword="null"/>。
        /// </summary>
        public DefViewBand GetViewBand(BandId bandId)
        {
            return RootViewBand.FindViewBand(bandId.Value);
        }

        /// <summary>
        /// 指定のフィールドIDのフィールドビューを取得します。なければ <see langword="null"/>。
        /// </summary>
        public DefViewField FindViewField(FieldId fieldId)
        {
            return RootViewBand.FindViewField(fieldId);
        }

        /// <summary>
        /// 全階層の入力をチェックします。
        /// </summary>
        /// <param name="checker">チェッカー。<see langword="null"/> なら通常のチェック</param>
        /// <returns>エラー情報、なければ <see langword="null"/></returns>
        internal CheckError Check(Checker checker)
        {
            return RootViewBand.Check(checker ?? new Checker());
        }

        /// <summary>
        /// ビューの設定をスキーマに書き込みます。
        /// </summary>
        /// <param name="updateContents">コンテンツ（キーリンクの複数値、計算式の解析）も編集しなおすのなら<see langword="true"/></param>
        public void UpdateDataStructure(bool updateContents = false)
        {
            RootViewBand.UpdateDataStructure(updateContents);
            Schema.CaptionFieldId = RootViewBand.GetCaptionFieldId();

            if (updateContents)
            {
                // The calculation fields are parsed again against the written fields, as the
                // transaction check needs them fixed. A formula that doesn't parse throws
                // CalculationParseException.
                Schema.ClearCalculationProperty();
                Schema.SetCalculationProperty(RefTableDictionary);
            }
        }

        /// <summary>
        /// 新規フィールドの自動採番の次の値をトランザクションに設定します。
        /// </summary>
        public void SetAutoNumberNextValueForNewFieldTo(ITransaction transaction)
        {
            RootViewBand.SetAutoNumberNextValueForNewFieldTo(transaction);
        }

        /// <summary>
        /// 全階層のフィールドビューに <paramref name="action"/> を行います。
        /// </summary>
        public void ProcessViewFields(Action<DefViewField> action)
        {
            ProcessViewFields(RootViewBand, action);
        }

        private static void ProcessViewFields(DefViewBand viewBand, Action<DefViewField> action)
        {
            foreach (var viewField in viewBand.FieldCollection)
            {
                action(viewField);
            }

            viewBand.Nodes.ForEach(node => ProcessViewFields(node, action));
        }

        public IEnumerator<DefViewBand> GetEnumerator()
        {
            yield return RootViewBand;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
