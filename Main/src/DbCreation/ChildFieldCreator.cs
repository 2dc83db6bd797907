/*
 * Builds the fields of one band of a table under construction, borrowing the table, database and
 * settings from a parent FieldCreator. Fields are created at once, but link fields get their
 * LinkInfo only later, in an action queued on the parent creator, so that tables and fields looked
 * up by name already exist when it runs. AddBand makes a nested creator for a child band that
 * shares the same parent, so all final actions go to one queue. Nothing reaches the band until
 * Dispose, which disposes the children first and then hands this creator's Fields to its band.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using DataStructure;

namespace Main.DbCreation
{
    /// <summary>
    /// 子テーブルの作成クラスです
    /// </summary>
    public class ChildFieldCreator : IDisposable
    {
        /// <summary>
        /// 作成元
        /// </summary>
        readonly FieldCreator _baseCreator;

        /// <summary>
        /// 含まれるBand
        /// </summary>
        readonly IBand _band;

        /// <summary>
        /// 値リスト作成対象のテーブル
        /// </summary>
        public ITable Table => _baseCreator.Table;

        /// <summary>
        /// 値リスト作成対象のデータベース
        /// </summary>
        public IDatabase Db => _baseCreator.Db;

        /// <summary>
        /// 値リスト作成設定
        /// </summary>
        public CreationSetting Setting => _baseCreator.Setting;

        /// <summary>
        /// 作成したFieldたち
        /// </summary>
        public IList<IField> Fields { get; } = new List<IField>();

        /// <summary>
        /// 作成した子Band向けのTableCreator
        /// </summary>
        readonly List<ChildFieldCreator> _childList = new List<ChildFieldCreator>();

        /// <summary>
        /// The parent creator supplies Table, Db, Setting and the final-action queue; the band is
        /// where Dispose writes the collected fields.
        /// </summary>
        public ChildFieldCreator(FieldCreator creator, IBand band)
        {
            _baseCreator = creator;
            _band = band;
        }

        /// <summary>
        /// 同名のFieldがいたら、(2)をつけたり括弧を増やしたりして、一意な名前を返す
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public string GetUniqFieldName(string name)
        {
            // Only names already in this creator's Fields are checked, not fields of other bands.
            if(Fields.All(f => f.Name != name)) return name;

            // Numbering starts at 2 and grows until a free name is found, e.g. with "Name" and
            // "Name(2)" taken, "Name(3)" is returned.
            var i = 2;
            const string pattern = @"{0}({1})";
            for(; ; )
            {
                var newName = string.Format(pattern, name, i);
                if(Fields.All(f => f.Name != newName)) return newName;
                i++;
            }
        }

        /// <summary>
        /// フィールドを作成します
        /// </summary>
        public IField Add(
            string name,
            DataType dataType = DataType.ShortText,
            DataFormat dataFormat = DataFormat.None,
            bool isMulti = false,
            bool isNotEmpty = false,
            bool unique = false,
            CreationValueList? listType = null,
            object defaultValue = null,
            ValueKind initialKind = ValueKind.None,
            FunctionButtonType button = FunctionButtonType.None)
        {
            // Add does not check for duplicate names; callers that may collide should pass the
            // name through GetUniqFieldName first.
            var field = Table.CreateField();
            field.Name = name;
            field.DataType = dataType;
            // DataFormat is assigned only when given, so None leaves whatever the new field
            // already has.
            if(dataFormat != DataFormat.None)
            {
                field.DataFormat = dataFormat;
            }
            field.IsMultiValue = isMulti;
            field.IsNotEmpty = isNotEmpty;
            field.IsUniq = unique;
            if(listType != null)
            {
                // The enum value is turned into a real value list id through Setting for this
                // database.
                field.ValueListId = Setting.GetValueListId(Db, listType.Value);
            }
            field.InitialValue = defaultValue;
            field.InitialKind = initialKind;
            field.FunctionButton = button;

            Fields.Add(field);
            return field;
        }

        /// <summary>
        /// 他テーブルレコードとのリンク フィールドを作成します
        /// </summary>
        /// <param name="name"></param>
        /// <param name="creationLinkTable">リンク先テーブル</param>
        /// <param name="linkFieldName">リンクキー</param>
        /// <param name="sourceFieldName">自動リンクされる側のキー</param>
        /// <returns></returns>
        public IField AddTableLink(string name, CreationTable creationLinkTable, string linkFieldName = null, string sourceFieldName = null)
        {
            // Auto input is turned on only when a source key name is given.
            return AddLink(name, false, creationLinkTable, linkFieldName, sourceFieldName, sourceFieldName != null);
        }

        /// <summary>
        /// 他テーブル自動リンク フィールドを作成します
        /// </summary>
        /// <param name="name"></param>
        /// <param name="creationLinkTable">リンク先テーブル</param>
        /// <param name="linkFieldName">リンクキー</param>
        /// <param name="sourceFieldName">自動リンクされる側のキー</param>
        /// <returns></returns>
        public IField AddAutoLink(string name, CreationTable creationLinkTable, string linkFieldName, string sourceFieldName)
        {
            return AddLink(name, true, creationLinkTable, linkFieldName, sourceFieldName);
        }

        /// <summary>
        /// 他テーブルのリンク/自動リンク フィールドを作成します
        /// </summary>
        /// <param name="name"></param>
        /// <param name="isAutoLink"></param>
        /// <param name="creationLinkTable">リンク先テーブル</param>
        /// <param name="linkFieldName">リンクキー</param>
        /// <param name="sourceFieldName">自動リンクされる側のキー</param>
        /// <param name="isAutoInput">自動入力を試みるかどうか</param>
        /// <returns></returns>
        IField AddLink(string name, bool isAutoLink, CreationTable creationLinkTable, string linkFieldName = null, string sourceFieldName = null, bool isAutoInput = false)
        {
            var field = Add(name, isAutoLink ? DataType.AutoLink : DataType.TableLink);
            // The lambda captures the names and looks them up only when the parent runs its final
            // actions; a missing link or source field becomes FieldId.Empty.
            Action action = () =>
            {
                var linkTable = Setting.GetTable(Db, creationLinkTable);
                var linkField = linkTable.FindRootField(linkFieldName);
                var sourceField = Table.FindRootField(sourceFieldName);
                field.LinkInfo = new LinkFieldInfo {
                    LinkTableId = linkTable.Id,
                    IsAutoLink = isAutoLink,
                    IsAutoInput = isAutoInput,
                    LinkFieldId = linkField?.Id ?? FieldId.Empty,
                    SourceFieldId = sourceField?.Id ?? FieldId.Empty,
                };
            };
            _baseCreator.AddFinalAction(action);
            return field;
        }

        /// <summary>
        /// 他テーブルのリンク/自動リンク フィールドを作成します
        /// ※値リスト作成前に本Actionが呼ばれると落ちます
        /// </summary>
        /// <param name="name"></param>
        /// <param name="isAutoLink"></param>
        /// <param name="linkTable">リンク先テーブル</param>
        /// <param name="linkField">リンクキー</param>
        /// <param name="sourceField">リンクされる側のキー</param>
        /// <param name="isAutoInput">自動入力を試みるかどうか</param>
        /// <returns></returns>
        public IField AddLink(string name, bool isAutoLink, ITable linkTable, IField linkField = null, IField sourceField = null, bool isAutoInput = false)
        {
            var field = Add(name, isAutoLink ? DataType.AutoLink : DataType.TableLink);
            // Unlike the name-based overload, the tables and fields are passed in directly; only
            // their Ids are read when the action runs.
            Action action = () =>
            {
                field.LinkInfo = new LinkFieldInfo {
                    LinkTableId = linkTable.Id,
                    IsAutoLink = isAutoLink,
                    IsAutoInput = isAutoInput,
                    LinkFieldId = linkField?.Id ?? FieldId.Empty,
                    SourceFieldId = sourceField?.Id ?? FieldId.Empty,
                };
            };
            _baseCreator.AddFinalAction(action);
            return field;
        }

        /// <summary>
        /// 他テーブル自動リンク フィールドを作成します
        /// ※値リスト作成前に本Actionが呼ばれると落ちます
        /// </summary>
        /// <param name="name"></param>
        /// <param name="linkTable">リンク先テーブル</param>
        /// <param name="linkFieldId">リンクキー</param>
        /// <param name="sourceFieldName">リンクされる側のキー</param>
        public IField AddAutoLink(string name, ITable linkTable, FieldId linkFieldId, string sourceFieldName)
        {
            var field = Add(name, DataType.AutoLink);
            // The source field is found by name when the action runs, while the link key is
            // already a FieldId.
            Action action = () =>
            {
                var sourceField = Table.FindRootField(sourceFieldName);
                field.LinkInfo = new LinkFieldInfo {
                    LinkTableId = linkTable.Id,
                    IsAutoLink = true,
                    IsAutoInput = false,
                    LinkFieldId = linkFieldId,
                    SourceFieldId = sourceField.Id,
                };
            };
            _baseCreator.AddFinalAction(action);
            return field;
        }

        /// <summary>
        /// 計算式フィールドを作成します
        /// </summary>
        public IField AddCalculation(string name, string calculationFormula)
        {
            var field = Add(name, DataType.Calculation);
            field.CalculationFormula = calculationFormula;
            return field;
        }
        /// <summary>
        /// 階層を作成して、子テーブル用のMultiColumnCreatorを返します
        /// </summary>
        public ChildFieldCreator AddBand(string name)
        {
            // The new band is registered in the table schema and attached as a child of this band
            // before its creator is made.
            var newBand = Table.CreateBand();
            newBand.Name = name;
            Table.Schema.AddBand(newBand);
            _band.AddChild(newBand);
            // The child creator is kept so that Dispose can apply its fields too.
            var creator = new ChildFieldCreator(_baseCreator, newBand);
            _childList.Add(creator);
            return creator;
        }

        /// <summary>
        /// 作成したコントロールたちを適用します
        /// </summary>
        public void Dispose()
        {
            // Children are disposed and cleared first, so a second Dispose does not apply them
            // again; then this band gets its own Fields.
            _childList.ForEach(child => child.Dispose());
            _childList.Clear();
            _band.SetFields(Fields);
        }
    }
}
