/*
 * Wraps one band (one level) of a table schema for the field-definition screen. It builds a tree
 * of DefViewBand nodes that mirrors the band's child IDs, and gives each node its own
 * DefViewFieldCollection. Every node in the tree shares the same DefViewSchema, which supplies the
 * schema, the reference-table dictionary and the new-table flag. Most operations recurse
 * depth-first, visiting this node's fields before its child nodes in list order, and return the
 * first match or error they find. Edits stay in the view tree until UpdateDataStructure writes
 * bands, fields and child order back to the schema.
 */
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using DataStructure.Calculation;
using static DataStructure.BandExtensions;
using static DataStructure.FieldExtensions;

namespace Main.FieldDefinition
{
    /// <summary>
    /// フィールド定義画面での、１階層を表現するクラスです。
    /// </summary>
    public class DefViewBand
    {
        /// <summary>
        /// 保持している <see cref="IBand"/>
        /// </summary>
        private readonly IBand _band;

        /// <summary>
        /// 保持している、テーブル全体に対するビュー情報。
        /// </summary>
        private readonly DefViewSchema _viewSchema;

        /// <summary>
        /// このビューが所属するテーブルのビュー情報を取得します。
        /// </summary>
        internal DefViewSchema ViewSchema
        {
            get { return _viewSchema; }
        }

        /// <summary>
        /// このビューで保持しているバンドを取得します。
        /// </summary>
        internal IBand Band
        {
            get { return _band; }
        }

        /// <summary>
        /// ルートかどうか
        /// </summary>
        internal virtual bool IsRoot
        {
            get { return false; }
        }

        /// <summary>
        /// 参照テーブル情報に使う辞書クラスを取得します。
        /// </summary>
        internal RefTableDictionary RefTableDictionary
        {
            get { return _viewSchema.RefTableDictionary; }
        }

        /// <summary>
        /// 新規のテーブルか
        /// </summary>
        internal bool IsNewTable
        {
            get { return _viewSchema.IsNewTable; }
        }

        /// <summary>
        /// バンドビュー配列を取得します。
        /// </summary>
        public List<DefViewBand> Nodes { get; }

        /// <summary>
        /// フィールドビューのコレクションを取得します。
        /// </summary>
        internal DefViewFieldCollection FieldCollection { get; }

        /// <summary>
        /// バンド名を取得/設定します。
        /// </summary>
        public string Name
        {
            get
            {
                // The root level shows the table's name instead of its band name, so renaming the
                // table is handled outside this class.
                return IsRoot ? _band.GetTable().Name : _band.Name;
            }
            set
            {
                // ルートは設定不可能。
                if (IsRoot) { return; }

                // Only non-root bands reach this line, because the guard above silently ignores
                // assignments on the root.
                _band.Name = value;
            }
        }

        /// <summary>
        /// <paramref name="band"/>を保持するような、<see cref="DefViewBand"/>の
        /// インスタンスを作成します。
        /// </summary>
        /// <param name="band">保持して使う <see cref="IBand"/> インスタンス</param>
        /// <param name="viewSchema">このテーブルの、ビュー境にかかわる情報</param>
        public DefViewBand(IBand band, DefViewSchema viewSchema)
        {
            _band = band;

            _viewSchema = viewSchema;

            // バンドを元に、ビュー用の情報をセットアップしていく。

            Nodes = band.ChildIds.Select(childId => new DefViewBand(viewSchema.Schema.GetBand(childId), viewSchema)).ToList();
            // The child nodes are built recursively before this line, so the whole subtree already
            // exists when this node's field collection is created with a reference to this node.
            FieldCollection = new DefViewFieldCollection(this);
        }

        /// <summary>
        /// 指定のIDを持つフィールドビューを検索し、取得します。
        /// </summary>
        /// <param name="id">フィールドのID</param>
        /// <returns>見つけたフィールドビュー</returns>
        /// <exception cref="NoMatchingNodeException">指定のIDを持つものが見つからなかった</exception>
        internal DefViewField GetViewField(FieldId id)
        {
            return FieldCollection.GetViewField(id);
        }

        /// <summary>
        /// 新しいグループ名を提供します。
        /// </summary>
        /// <returns>既存のグループ名とカブらない、新しいグループ名</returns>
        public string GetNewName()
        {
            // Only the names of direct child groups are collected, so a nested group deeper in the
            // tree may share the returned name.
            var names = Nodes.Select(node => node.Name).ToArray();

            // The loop has no upper bound but always ends, because the name list is finite.
            // Candidates run "グループ", "グループ (2)", "グループ (3)", and so on. For example, if "グループ" and
            // "グループ (2)" already exist, this returns "グループ (3)".
            for (var i = 1; ; i++)
            {
                var name = "グループ";
                if (i > 1) { name += $" ({i})"; }

                if (names.All(orgName => orgName != name))
                {
                    return name;
                }
            }
        }

        /// <summary>
        /// 指定したバンドビューを含む、自分以下のバンドビューリストを削除します。
        /// </summary>
        /// <param name="viewBand">削除するバンドビューのインスタンス</param>
        public DefViewBand DeleteNode(DefViewBand viewBand)
        {
            // At each child, identity is checked before descending into it. The method returns the
            // parent that the node was removed from, or null.
            for (var i = 0; i < Nodes.Count; i++)
            {
                var node = Nodes[i];
                if (node == viewBand)
                {
                    // こいつを指していたら削除
                    Nodes.RemoveAt(i);
                    // Returns this node because it is the parent the removed child hung under.
                    return this;
                }

                // 子供とかに含まれていないか
                var ret = node.DeleteNode(viewBand);
                if (ret != null)
                {
                    // 子供の中で見つけて、削除できたということ
                    return ret;
                }
            }

            // Null means the target was not found anywhere below this node; a node never matches
            // and removes itself.
            return null;
        }

        /// <summary>
        /// <paramref name="viewField"/> がキーであることを通知し、
        /// 同じ階層のほかのフィールドはキーではないことを通知します。
        /// </summary>
        /// <param name="viewField">キーを設定するフィールドビュー</param>
        internal void NotifyCaptionOn(DefViewField viewField)
        {
            // Only the other fields at this level are cleared, and viewField's own flag is left as
            // it is.
            foreach (var field in FieldCollection.Where(field => field != viewField))
            {
                field.IsCaption = false;
            }
        }

        /// <summary>
        /// この階層のフィールドの名前を変更したので、各フィールドビューに、「ビュー上表示するスキーマが変わったかもよ」
        /// と通知します。
        /// </summary>
        internal void NotifyFieldNameChange()
        {
            foreach (var defViewField in FieldCollection)
            {
                defViewField.DescriptionChanged();
            }
        }

        /// <summary>
        /// この階層に設定されているキーのフィールドIDを取得します。
        /// </summary>
        /// <returns>キーのフィールドID、設定されていないなら Empty。</returns>
        internal FieldId GetCaptionFieldId()
        {
            // Returns the first caption field in collection order; if none is marked, the result
            // is FieldId.Empty.
            foreach (var viewField in FieldCollection)
            {
                if (viewField.IsCaption)
                {
                    return viewField.Field.Id;
                }
            }

            return FieldId.Empty;
        }

        /// <summary>
        /// 指定されたバンドIDに対応する <see cref="DefViewBand"/> インスタンスを返します。
        /// </summary>
        /// <param name="bandIndex">バンドインデックス</param>
        /// <returns>見つかれば <see cref="DefViewBand"/> インスタンス、なければ <see langword="null"/>。</returns>
        internal DefViewBand FindViewBand(int bandIndex)
        {
            // The band ID's numeric Value is compared with the plain int index.
            if (_band.Id.Value == bandIndex)
            {
                return this;
            }

            // Select with FirstOrDefault is evaluated lazily, so the search stops at the first
            // child subtree that returns a match.
            return Nodes.Select(viewBand => viewBand.FindViewBand(bandIndex)).FirstOrDefault(ret => ret != null);
        }

        /// <summary>
        /// 指定のIDに対応する <see cref="DefViewField"/> インスタンスを検索し、返します。
        /// </summary>
        /// <param name="fieldId">フィールドのID</param>
        /// <returns>見つかれば <see cref="DefViewField"/> インスタンス、見つからなければ <see langword="null"/>。</returns>
        internal DefViewField FindViewField(FieldId fieldId)
        {
            // 自分のフィールドから探す
            var field = FieldCollection.FirstOrDefault(f => f.Field.Id == fieldId);

            // A field at this level wins over any field with the same ID deeper in the tree.
            if (field != null)
            {
                return field;
            }

            // 自分の子から探す
            foreach (var node in Nodes)
            {
                // Children are searched in list order, and the first hit is returned.
                var ret = node.FindViewField(fieldId);
                if (ret != null)
                {
                    return ret;
                }
            }

            // 見つからなかった
            return null;
        }

        /// <summary>
        /// 自己リンクフィールドのリンク先テーブルIDが <paramref name="tableId"/>である、
        /// 自己リンクフィールドをすべて <paramref name="list"/>に追加します。
        /// </summary>
        /// <param name="list">自己リンクフィールドを格納するリストのインスタンス</param>
        /// <param name="tableId">リンク先テーブルID</param>
        internal void GetSelfLinkFields(List<IField> list, TableId tableId)
        {
            foreach (var field in FieldCollection)
            {
                var f = field.Field;
                if (f.IsLink(false))
                {
                    // Only link fields whose target table equals tableId are added. Results
                    // accumulate in the caller's list in pre-order, from this level first and then
                    // each child.
                    if (f.LinkInfo.LinkTableId == tableId)
                    {
                        list.Add(f);
                    }
                }
            }

            foreach (var node in Nodes)
            {
                node.GetSelfLinkFields(list, tableId);
            }
        }

        /// <summary>
        /// <see cref="MultiValueInfo.AutoLink"/> を持つマルチ値フィールドの、
        /// <see cref="MultiValueInfo.AutoLink"/> が変わっていた場合、フィールドをリンク化
        /// する方向で処理を行います。
        /// </summary>
        internal void UpdateAutoLinkMultiValue()
        {
            foreach (var viewField in FieldCollection)
            {
                // Only fields whose data type is AutoLink are asked to update.
                if (viewField.DataType == DataType.AutoLink)
                {
                    viewField.UpdateAutoLinkMultiValue();
                }
            }

            foreach (var child in Nodes)
            {
                child.UpdateAutoLinkMultiValue();
            }
        }

        /// <summary>
        /// このビューバンドでの入力を、再帰的にチェックします。
        /// </summary>
        /// <param name="checker"><see cref="Checker"/> のインスタンス</param>
        /// <returns>エラー情報</returns>
        internal CheckError Check(Checker checker)
        {
            // In preparation mode the band-level checks are skipped, but each field's own check
            // and the duplicate-name check below still run.
            if (!checker.IsPreparation)
            {
                // Checks run in a fixed order, and the first failure is returned: first a missing
                // name on a non-root group, then an empty field list, then a root with no caption
                // field.
                if (!IsRoot && string.IsNullOrEmpty(Name))
                {
                    return checker.EmptyGroupName(this);
                }

                if (FieldCollection.Count == 0)
                {
                    return checker.NoField(this);
                }

                // Only the root level is required to have a caption field.
                if (IsRoot && FieldCollection.All(field => !field.IsCaption))
                {
                    return checker.NoCaptionField(this);
                }
            }

            // Duplicate detection uses exact string equality and covers only this level. For
            // fields named A, B, A, the first two pass and the third returns DuplicatedFieldName.
            var collection = new HashSet<string>();
            using (var enumerator = FieldCollection.GetEnumerator())
            {
                while (enumerator.MoveNext())
                {
                    var viewField = enumerator.Current;
                    // 単項目チェック
                    var err = viewField.Check(checker);
                    // A field's own error takes priority over a duplicate-name error for that same
                    // field.
                    if (err != null)
                    {
                        return err;
                    }

                    var fieldName = viewField.Name;
                    if (collection.Contains(fieldName))
                    {
                        // 重複してた
                        return checker.DuplicatedFieldName(fieldName, this, viewField);
                    }

                    collection.Add(fieldName);
                }
            }

            // Children are checked only after this level passes, and the lazy FirstOrDefault stops
            // at the first child that reports an error.
            return Nodes.Select(viewBand => viewBand.Check(checker)).FirstOrDefault(error => error != null);
        }

        /// <summary>
        /// このビューバンドの設定を、同階層を含めてスキーマに書き込みます。
        /// </summary>
        /// <param name="updateContents">コンテンツも編集しなおすのなら<see langword="true"/></param>
        internal void UpdateDataStructure(bool updateContents)
        {
            // A band whose ID is empty is not yet in the schema, so it is added there before its
            // fields and children are written.
            if (_band.Id.IsEmpty)
            {
                _viewSchema.Schema.AddBand(_band);
            }

            FieldCollection.UpdateDataStructure(updateContents);
            // Children are written first, so any new child band has been added to the schema
            // before this band's child list is replaced below.
            Nodes.ForEach(node => node.UpdateDataStructure(updateContents));

            // The schema's child order follows the order of Nodes, and nodes removed through
            // DeleteNode are no longer listed.
            _band.SetChildren(Nodes.Select(node => node.Band).ToArray());
        }

        /// <summary>
        /// 新規フィールドが、自動採番で値を保持している場合は、型にあったNextValueを調べ、設定します。
        /// </summary>
        /// <param name="transaction">トランザクションのインスタンス</param>
        public void SetAutoNumberNextValueForNewFieldTo(ITransaction transaction)
        {
            foreach (var field in FieldCollection)
            {
                // Each field decides for itself whether it is new and auto-numbered; this loop
                // only passes the transaction along.
                field.SetAutoNumberNextValueForNewFieldTo(transaction);
            }

            // The same transaction is passed down to every nested band.
            Nodes.ForEach(node => node.SetAutoNumberNextValueForNewFieldTo(transaction));
        }
    }
}
