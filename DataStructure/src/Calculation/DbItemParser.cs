/*
 * Turns the syntax nodes of a database-item reference into a ParseResult whose function reads the
 * referenced value at calculation time. ParseDiFieldPath walks the path nodes in order. It moves a
 * cloned BandPosition through root, parent and child bands, fields and links, and chains
 * IDbItemElement objects as it goes. ParseDiRefRecordsPath and ParseDiRecordPath first resolve a
 * related table or a single record, then pass their starting element and position into that walk.
 * Most lookup failures are added to the shared ParseErrorList rather than stopping the walk, and
 * the elements built for nodes are written into the shared node dictionary. A walk that added
 * errors yields a result that raises a reference error when it is evaluated.
 */
using CommonData;
using Brirarel.DataCalc;
using Infragistics.Documents.Parsing;
using Infragistics.Documents.Parsing.Tokenization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DataStructure.Calculation
{
    internal class DbItemParser
    {
        /// <summary>
        /// Maps each syntax node to the element built for it; the parse methods write into the
        /// dictionary the caller passed in, so the caller sees every entry.
        /// </summary>
        private readonly Dictionary<SyntaxNode, IDbItemElement> _nodeDbItemElementDic;
        /// <summary>
        /// Supplies related-table definitions by name and is handed to every RefTableAndField built
        /// here; a field gets it only when its table is the dictionary's LinkedTable.
        /// </summary>
        private readonly RefTableDictionary _refTableDictionary;
        /// <summary>
        /// Lookup errors are appended here; ParseDiFieldPath compares Count before and after a walk
        /// to see whether that walk failed.
        /// </summary>
        private readonly ParseErrorList _errorList;
        /// <summary>
        /// Accumulates the expression kinds of the calculation fields the path refers to.
        /// </summary>
        private readonly ExpressionInfo _expressionInfo;

        /// <summary>
        /// Used in place of a table's own schema when that table is the one being edited, and when
        /// following links.
        /// </summary>
        private readonly ISchema _editingSchema;
        public DbItemParser(Dictionary<SyntaxNode, IDbItemElement> nodeDbItemElementDic, RefTableDictionary refTableDictionary, ParseErrorList errorList, ExpressionInfo expressionInfo, ISchema editingSchema)
        {
            _nodeDbItemElementDic = nodeDbItemElementDic;
            _refTableDictionary = refTableDictionary;
            _errorList = errorList;
            _expressionInfo = expressionInfo;
            _editingSchema = editingSchema;
        }

        /// <summary>
        /// Builds the element chain for one field path. If firstElement is given, it is the head of
        /// the chain; otherwise the first element created becomes the head. The last element
        /// supplies the cell info, and the head supplies the value and the total layer. Example:
        /// for nodes DiParentBand, DiField(Price), End, the position moves to the parent band,
        /// Price is looked up in that band, and the chain is parent element then field element.
        /// </summary>
        public ParseResult ParseDiFieldPath(IEnumerable<SyntaxNode> nodes, BandPosition bandPosition, IDbItemElement firstElement = null)
        {
            // Cloned so that moving through bands never changes the caller's position.
            BandPosition position = (BandPosition)bandPosition.Clone();
            // Only errors added after this point decide whether this walk returns an error result.
            int errorCount = _errorList.Count;
            bool first = true;

            IDbItemElement element = firstElement;
            DbItemOption options = null;

            foreach (var node in nodes)
            {
                string symbol = node.Symbol.Name;
                switch (symbol)
                {
                    case "DiRootBand":
                        // A root reference is accepted only as the first node of the path.
                        ParserHelper.ParseAssert(first, "先頭以外に root がある。");
                        ParserHelper.VerifyChildCount(node, 2);
                        ParserHelper.VerifySymbol(node.GetChild(0), "DiSlash");
                        ParserHelper.VerifySymbol(node.GetChild(1), "End");
                        position.Band = position.GetRootBand();
                        element = DbItemElement.GetParentBandElement(element, position.Band, true);
                        break;
                    case "DiParentBand":
                        // Going above the top band records an error, but the walk still continues
                        // with whatever GetParentBand returns.
                        if (position.IsRootBand())
                        {
                            _errorList.AddRefItemError("最上位の階層よりさらに上を参照しています。");
                        }
                        position.Band = position.GetParentBand();
                        element = DbItemElement.GetParentBandElement(element, position.Band, false);
                        break;
                    case "DiChildBand":
                        ParserHelper.VerifyChildCount(node, 2);
                        ParserHelper.VerifySymbol(node.GetChild(1), "DiSlash");
                        var childBand = GetBand(node.GetChild(0), position);
                        position.Band = childBand;
                        // The child-band element becomes the new chain tail and is also recorded
                        // for this node.
                        _nodeDbItemElementDic[node] = element = DbItemElement.GetChildBandElement(element, childBand);
                        break;
                    case "DiField":
                        ParserHelper.VerifyChildCount(node, 2);
                        ParserHelper.VerifySymbol(node.GetChild(1), "End");
                        var field = GetField(node.GetChild(0), position);
                        // The dictionary is passed on only when the current table is the one it is
                        // linked to; otherwise the field gets null.
                        var refTableDictionary = position.Table == _refTableDictionary?.LinkedTable
                            ? _refTableDictionary
                            : null;
                        // field is null when the lookup failed or the position was already
                        // invalid, so no calculation property is set for it.
                        if (field != null)
                        {
                            field.GetImplField().SetCalculationProperty(refTableDictionary, true);
                        }
                        _expressionInfo.SetKind(field);
                        // An element is chained even for a null field, so later nodes still have a
                        // predecessor.
                        _nodeDbItemElementDic[node] = element = DbItemElement.GetFieldElement(element, field);
                        break;
                    case "DiLink":
                        ParserHelper.VerifyChildCount(node, 0);
                        // Validity is read before the move, so a broken link is reported only if
                        // it is the link that made the position invalid; an already invalid path
                        // adds no second error.
                        bool valid = position.IsValid;
                        var linkField = element?.Field;
                        // With no preceding field element the table id is null, and MoveToTable
                        // decides the outcome.
                        position.MoveToTable(linkField?.LinkInfo.LinkTableId, _editingSchema);
                        if (valid && !position.IsValid)
                        {
                            // The message is prefixed with the link field's name when that field
                            // has one.
                            string name = (string.IsNullOrEmpty(linkField?.Name)) ? null : linkField.Name + " の";
                            _errorList.AddRefItemError(name + "リンク先が見つかりません。");
                        }
                        break;
                    case "DiOptions":
                        ParserHelper.VerifyChildCount(node, 0);
                        // If the path has several option nodes, the last one wins; options are
                        // applied only after the walk, in Completed.
                        options = DbItemOption.Parse(node.GetText(false));
                        break;
                    case "End":
                        // A path that ends without creating any element refers to the current band
                        // itself.
                        if (element == null)
                        {
                            element = DbItemElement.GetSelfBandElement(null, position.Band);
                        }
                        break;
                    case "DiSelfBand":
                        break;
                    default:
                        throw CalculationHelper.ProgramError("未対応: " + symbol);
                }
                // The first element produced becomes the head when the caller gave none.
                if (firstElement == null)
                {
                    firstElement = element;
                }
                first = false;
            }

            // Paths that create no element, such as ones made only of self, link or option nodes
            // with no End, give an empty result.
            if (element == null)
            {
                return ParserHelper.GetEmptyResult(0);
            }
            // The parse itself succeeds; the first error added by this walk is thrown as a
            // reference error whenever the result is evaluated.
            if (_errorList.Count > errorCount)
            {
                var cellInfo = CellDataInfo.GetEmpty();
                string error = $"データ取得エラー：{_errorList[errorCount]}";
                return ParserHelper.GetParseResultFunc((context) =>
                {
                    throw CalculationHelper.RuntimeError(CalculationException.ErrorType.RefItem, error);
                }, cellInfo, 0);
            }

            // The head is finalized with the parsed options, or defaults when no DiOptions node
            // appeared.
            firstElement.Completed(options ?? new DbItemOption());

            return ParserHelper.GetParseResultFuncForDbItem(
                (context) => firstElement.GetCalculationValue(context.Record, context.Info),
                element.GetCellInfo(), firstElement.GetTotalLayer());
        }

        /// <summary>
        /// Resolves the related table and link field, makes a related-records element the head of
        /// the chain and records it for the name/id node. If no band position can be found for it,
        /// every path node is mapped to an empty element and the result is empty.
        /// </summary>
        public ParseResult ParseDiRefRecordsPath(SyntaxNode recordsNameOrIdNode, IEnumerable<SyntaxNode> fieldPathNodes, ITable linkTable)
        {
            var refTableAndField = GetRefTableAndField(recordsNameOrIdNode, linkTable);
            IDbItemElement selfBandElement = DbItemElement.GetRefRecordsElement(null, refTableAndField);
            _nodeDbItemElementDic[recordsNameOrIdNode] = selfBandElement;

            var bandPosition = refTableAndField.GetBandPosition(_editingSchema);
            if (bandPosition == null)
            {
                return HideNodesAndGetEmptyResult(fieldPathNodes, _nodeDbItemElementDic);
            }
            return ParseDiFieldPath(fieldPathNodes, bandPosition, selfBandElement);
        }

        /// <summary>
        /// Resolves one record and parses the field path from that record's table root. A null db
        /// records a syntax error but still goes on, using an empty TableAndRecordId; if the
        /// resulting band position is invalid, the path yields an empty result.
        /// </summary>
        public ParseResult ParseDiRecordPath(SyntaxNode recordNameOrIdNode, IEnumerable<SyntaxNode> fieldPathNodes, IDatabase db)
        {
            if (db == null)
            {
                _errorList.AddInvalidSyntax("[record:] は利用出来ません。");
            }
            var value = GetTableAndRecordId(recordNameOrIdNode, db) ?? new TableAndRecordId();
            IDbItemElement element = DbItemElement.GetRecordElement(null, value.Table, value.RecordId);
            _nodeDbItemElementDic[recordNameOrIdNode] = element;

            var bandPosition = new BandPosition(value.Table, value.RootBand);
            if (!bandPosition.IsValid)
            {
                return HideNodesAndGetEmptyResult(fieldPathNodes, _nodeDbItemElementDic);
            }
            return ParseDiFieldPath(fieldPathNodes, bandPosition, element);
        }

        /// <summary>
        /// Unlike the other lookups here, a missing info element throws a syntax error at once
        /// instead of being recorded.
        /// </summary>
        public static ParseResult ParseDiInfoPath(SyntaxNode itemNameNode, BandPosition bandPosition)
        {
            string name = GetItemName(itemNameNode);
            var element = DbItemElement.GetInfoElement(name, bandPosition.Table) ?? throw ParserHelper.SyntaxParseError($"'{name}' 情報が見つかりません。", null);
            return ParserHelper.GetParseResultFuncForDbItem((context) => 
                element.GetCalculationValue(context.Record, context.Info), element.GetCellInfo(), element.GetTotalLayer());
        }

        /// <summary>
        /// Gives every path node an empty element, so code reading the dictionary still finds an
        /// entry for each node.
        /// </summary>
        private static ParseResult HideNodesAndGetEmptyResult(IEnumerable<SyntaxNode> nodes, Dictionary<SyntaxNode, IDbItemElement> nodeDbItemElementDic)
        {
            foreach (var node in nodes)
            {
                nodeDbItemElementDic[node] = DbItemElement.GetEmptyElement();
            }
            return ParserHelper.GetEmptyResult(0);
        }

        /// <summary>
        /// Returns null for a null db or a failed lookup. The name form takes the table name from
        /// child 0 and the local record number from child 2, and the number must parse as an int;
        /// for example, record "12" gives RecordId.Get(table id, 12). The id form parses the table
        /// id from child 0 and the record id from child 1.
        /// </summary>
        private TableAndRecordId GetTableAndRecordId(SyntaxNode node, IDatabase db)
        {
            if (db == null)
            {
                return null;
            }

            ParserHelper.VerifyChildMinCount(node, 3);

            var child = node.GetChild(0);
            var symbol = child.Symbol.Name;
            switch (symbol)
            {
                case "DiItemName":
                    string tableName = GetItemName(child);
                    var table = db.FindTable(tableName);
                    if (table == null)
                    {
                        _errorList.AddRefItemError($"レコード参照の \"{tableName}\" テーブルが見つかりません。");
                        return null;
                    }
                    string recordName = GetItemName(node.GetChild(2));
                    // A record name that is not a whole number is a syntax error, not a reference
                    // error.
                    if (!int.TryParse(recordName, out int localRecordId))
                    {
                        _errorList.AddInvalidSyntax($"レコード '{recordName}' は不正です。");
                        return null;
                    }
                    var tableId = table.Id;
                    var recordId = RecordId.Get(tableId.Value, localRecordId);
                    return new TableAndRecordId { Table = table, RecordId = recordId };
                case "DiTableId":
                    var refTableId = TableId.Parse(child.GetText(false), db);
                    var refTable = db.GetTable(refTableId);
                    // A deleted table is rejected before any record id is parsed.
                    if (refTable.IsDeleted)
                    {
                        _errorList.AddRefItemError($"レコード参照先のテーブルは削除されています。");
                        return null;
                    }
                    var refRecordId = RecordId.Parse(node.GetChild(1).GetText(false), refTableId);
                    return new TableAndRecordId { Table = refTable, RecordId = refRecordId };
                default:
                    throw CalculationHelper.ProgramError($"未対応: {symbol}");
            }
        }

        /// <summary>
        /// Always returns a RefTableAndField, either resolved or carrying an error message. The
        /// name form "A!B" looks up table A and field B; parts after the second are ignored, and a
        /// name without '!' is looked up in the ref-table dictionary. An unresolved name records an
        /// error and returns an object over the empty table id.
        /// </summary>
        private RefTableAndField GetRefTableAndField(SyntaxNode node, ITable linkTable)
        {
            ParserHelper.VerifyChildMinCount(node, 2);

            var db = linkTable.Db;
            var child = node.GetChild(0);
            var symbol = child.Symbol.Name;
            switch (symbol)
            {
                case "DiItemName":
                    var name = GetItemName(child);
                    var nameArray = name.Split('!');
                    var refTableAndField = nameArray.Length >= 2
                        ? FindRefTableAndField(nameArray[0], nameArray[1], db, linkTable)
                        : _refTableDictionary.GetRefTableAndField(name);
                    if (refTableAndField != null)
                    {
                        return refTableAndField;
                    }
                    var error = $"定義名 \"{name}\" に対する関連テーブルが見つかりません。";
                    _errorList.AddRefItemError(error);
                    return new RefTableAndField(db.GetTable(TableId.Empty), null, _refTableDictionary, error);
                // The id form runs its checks in order: table deleted, field missing, field not a
                // link, and link pointing away from linkTable. The first failing check records an
                // error and returns an object carrying that message.
                case "DiTableId":
                    var fieldIdNode = node.GetChild(1);
                    ParserHelper.VerifySymbol(fieldIdNode, "DiFieldId");
                    var refTableId = TableId.Parse(child.GetText(false), db);
                    var refTable = db.GetTable(refTableId);
                    // The field is resolved before the deleted check so that even the
                    // deleted-table result carries it.
                    var field = GetFieldFromId(fieldIdNode, refTable);
                    if (refTable.IsDeleted)
                    {
                        string ermsg = $"{GetRefTableName(refTable)}は削除されています。";
                        _errorList.AddRefItemError(ermsg);
                        return new RefTableAndField(refTable, field, _refTableDictionary, ermsg);
                    }
                    if (field == null)
                    {
                        string ermsg = $"{GetRefTableName(refTable)}からのリンクが見つかりません。リンクフィールドが必要です。";
                        _errorList.AddRefItemError(ermsg);
                        return new RefTableAndField(refTable, field, _refTableDictionary, ermsg);
                    }
                    if (!field.IsLink(false))
                    {
                        var ermsg = $"{GetRefTableName(refTable)}からリンクされていません。リンクして下さい。";
                        _errorList.AddRefItemError(ermsg);
                        return new RefTableAndField(refTable, field, _refTableDictionary, ermsg);
                    }
                    if (linkTable.Id != field.LinkInfo.LinkTableId)
                    {
                        var ermsg = $"{GetRefTableName(refTable)}からのリンクが変更されました。リンク設定を見直して下さい。";
                        _errorList.AddRefItemError(ermsg);
                        return new RefTableAndField(refTable, field, _refTableDictionary, ermsg);
                    }
                    return new RefTableAndField(refTable, field, _refTableDictionary, null);
                default:
                    throw CalculationHelper.ProgramError($"未対応: {symbol}");
            }
        }

        private static string GetRefTableName(ITable table)
        {
            // The table name is shown in brackets only when the table is not deleted.
            return "関連テーブル" + (table.IsDeleted ? null : $"({table.Name})");
        }

        /// <summary>
        /// Returns null when the table is missing, when no field or more than one field has the
        /// name, or when the field does not link to linkTable; the caller then reports an
        /// unresolved name. Before the database finishes loading, it returns a placeholder with a
        /// message but adds nothing to the error list.
        /// </summary>
        private RefTableAndField FindRefTableAndField(string tableName, string fieldName, IDatabase db, ITable linkTable)
        {
            if (!db.IsLoadCompleted())
            {
                return new RefTableAndField(db.GetTable(TableId.Empty), null, _refTableDictionary, "DBロード前の関連テーブル参照です。");
            }
            var table = db.FindTable(tableName);
            if (table == null)
            {
                return null;
            }
            var list = new List<IField>();
            table.Schema.ProcessFields(f =>
            {
                if (f.Name == fieldName)
                {
                    list.Add(f);
                }
            });
            if (list.Count == 0)
            {
                return null;
            }
            // A name shared by several fields is treated as unresolved rather than picking one.
            if (list.Count > 1)
            {
                return null;
            }
            var candidate = list[0];
            if (linkTable.Id != candidate.LinkInfo.LinkTableId)
            {
                return null;
            }
            return new RefTableAndField(table, candidate, _refTableDictionary, null);
        }

        /// <summary>
        /// Returns null without a new error when the position is already invalid, because the error
        /// was recorded when it became invalid. Otherwise it looks the child band up by name or by
        /// parsed id and records an error if nothing is found.
        /// </summary>
        private IBand GetBand(SyntaxNode node, BandPosition position)
        {
            if (!position.IsValid)
            {
                return null;
            }

            string symbol = node.Symbol.Name;
            switch (symbol)
            {
                case "DiItemName":
                    string name = GetItemName(node);
                    IBand band = position.Band.FindChild(name);
                    if (band == null)
                    {
                        _errorList.AddRefItemError($"階層が見つかりません: {name}");
                    }
                    return band;
                case "DiBandId":
                    var id = BandId.Parse(node.GetText(false), position.Table);
                    IBand band2 = position.Band.GetChild(id);
                    if (band2 == null)
                    {
                        _errorList.AddRefItemError("階層が見つかりません。");
                    }
                    return band2;
                default:
                    throw CalculationHelper.ProgramError("未対応: " + symbol);
            }
        }

        /// <summary>
        /// Same pattern as GetBand, but looks for a field in the current band by name or by parsed
        /// id.
        /// </summary>
        private IField GetField(SyntaxNode node, BandPosition position)
        {
            if (!position.IsValid)
            {
                return null;
            }

            string symbol = node.Symbol.Name;
            switch (symbol)
            {
                case "DiItemName":
                    string name = GetItemName(node);
                    var field = position.Band.FindField(name);
                    if (field == null)
                    {
                        _errorList.AddRefItemError($"フィールドが見つかりません: {name}");
                    }
                    return field;
                case "DiFieldId":
                    var id = FieldId.Parse(node.GetText(false), position.Table);
                    var field2 = position.Band.GetField(id);
                    if (field2 == null)
                    {
                        _errorList.AddRefItemError("フィールドが見つかりません。");
                    }
                    return field2;
                default:
                    throw CalculationHelper.ProgramError("未対応: " + symbol); ;
            }
        }

        /// <summary>
        /// Any node other than DiFieldId is a program error.
        /// </summary>
        private IField GetFieldFromId(SyntaxNode node, ITable table)
        {
            string symbol = node.Symbol.Name;
            if (symbol != "DiFieldId")
            {
                throw CalculationHelper.ProgramError("不正: " + symbol);
            }
            var id = FieldId.Parse(node.GetText(false), table);
            // Fields of the table being edited are read from the editing schema, so they resolve
            // against the schema being edited rather than the table's own.
            var schema = (table == _editingSchema?.Table) ? _editingSchema : table.Schema;
            return schema.GetField(id);
        }

        /// <summary>
        /// Joins the text of DiPartName children. Each DiEscChar token contributes only its
        /// character at index 1, dropping the escape prefix, and End children add nothing.
        /// </summary>
        private static string GetItemName(SyntaxNode node)
        {
            ParserHelper.VerifyChildMinCount(node, 1);

            var sb = new StringBuilder();
            foreach (var child in node.Children(false))
            {
                var symbol = child.Symbol.Name;
                var text = child.GetText(false);
                switch (symbol)
                {
                    case "DiPartName":
                        sb.Append(text);
                        break;
                    case "DiEscChar":
                        sb.Append(text[1]);
                        break;
                    default:
                        throw CalculationHelper.ProgramError("未対応: " + symbol);
                    case "End":
                        break;
                }
            }
            return sb.ToString();
        }
    }
}
