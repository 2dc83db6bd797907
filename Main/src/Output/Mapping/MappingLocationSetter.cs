/*
 * Writes mapping positions into an Aspose.Cells workbook as cell comments, and reads them back.
 * SetLocation copies the workbook and, for each checked view node with an item, adds a comment at
 * the item's cell, or extends the one already there, with the node's name and full key.
 * GetLocation copies the workbook and parses those comments. It moves each matching item to the
 * commented cell, removes fully parsed comments and counts entries whose key is not in the node
 * dictionary. HasMappingLocation only tests whether any comment has this format.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Aspose.Cells;
using Microsoft.VisualBasic;
using DataStructure;

namespace Main.Output.Mapping
{
    /// <summary>
    /// マッピング位置の設定用クラス
    /// </summary>
    public class MappingLocationSetter
    {
        #region フィールド・プロパティ

        /// <summary>
        /// The first line of an entry starts with '@'; a '+' after the key line means another entry
        /// follows.
        /// </summary>
        private const char ItemSymbol = '@';
        private const char ContinuationSymbol = '+';

        /// <summary>
        /// Matches the key line: a parenthesised key of word characters, dots, hyphens and commas,
        /// then an optional '+'. For example, "(G1.I1)+" gives FullKey G1.I1 and a continuation.
        /// </summary>
        private static readonly Regex MappingItemRegex = new Regex(
            @"^\((?<FullKey>[\w\.\-,]+)\)(?<Continuation>\+?)$", RegexOptions.Compiled);

        private readonly Workbook _workbook;

        #endregion // フィールド・プロパティ

        #region 初期化

        public MappingLocationSetter(Workbook workbook)
        {
            _workbook = workbook;
        }

        #endregion // 初期化

        #region メソッド

        /// <summary>
        /// 位置をセットしたワークブックの取得
        /// </summary>
        public Workbook SetLocation(IList<MappingViewNode> viewNodeList)
        {
            var newWorkbook = WorkbookManipulator.CopyWorkbook(_workbook);
            var sheets = newWorkbook.Worksheets;
            MappingViewNode.TraverseNode(viewNodeList, node =>
            {
                var mappingItem = node.MappingItem;
                // Unchecked nodes and nodes without an item write nothing.
                if (mappingItem is null || !node.CheckBoxIsChecked) return;
                // コメントで位置を記録
                SetCellComment(sheets, node, mappingItem);
            });
            return newWorkbook;
        }

        /// <summary>
        /// isNew is judged by whether Add grew the comment count. If it did not, the existing
        /// comment at the cell is extended with the new entry in front, so a cell can hold a chain
        /// of entries that ProcessCellComment reads back in order.
        /// </summary>
        private static void SetCellComment(WorksheetCollection sheets, MappingViewNode node, MappingItem item)
        {
            // コメント設定
            var sheetIndex = item.SheetIndex;
            if (sheetIndex < 0 || sheets.Count <= sheetIndex) return;
            var sheet = sheets[sheetIndex];
            var commentCount0 = sheet.Comments.Count;
            var commentIndex = sheet.Comments.Add(item.Row, item.Column);
            var isNew = commentCount0 < sheet.Comments.Count;
            // @名前 [親グループ名]\n(グループ1.項目1)
            // @名前 [親グループ名]\n+(グループ2.項目2)
            var nameString = GetNameString(node.Name);
            var parentName = GetNameString(node.ParentNode?.Name);
            var parentNameString = string.IsNullOrEmpty(parentName) ? null : " [" + parentName + "]";
            var fullKeyString = node.GetFullKey();
            // For node Item1 under Group1 with key G.I this gives "@Item1 [Group1]\n(G.I)"; with
            // no parent name the bracket part is left out.
            var itemString = $"{ItemSymbol}{nameString}{parentNameString}\n({fullKeyString})";
            // 一行目はアイテム名・二行目以降はアイテムの本体表示
            var comment = sheet.Comments[commentIndex];
            if (isNew)
            {
                comment.Note = itemString;
                comment.AutoSize = true;
            }
            else
            {
                // For example, an existing "@A\n(k1)" becomes "@B\n(k2)+\n@A\n(k1)".
                comment.Note = $"{itemString}{ContinuationSymbol}\n{comment.Note}";
            }
        }

        /// <summary>
        /// Line breaks and tabs become spaces, so a name cannot spill into the key line; null stays
        /// null.
        /// </summary>
        private static string GetNameString(string str)
        {
            return str?.Replace('\n', ' ').Replace('\t', ' ');
        }

        /// <summary>
        /// マッピング位置があるかどうかの取得
        /// </summary>
        public bool HasMappingLocation()
        {
            foreach (Worksheet sheet in _workbook.Worksheets)
            {
                foreach (Comment comment in sheet.Comments)
                {
                    if (HasItemInfo(comment.Note)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 位置をセットするマッピング表示項目とワークブックの取得
        /// </summary>
        /// <returns>ワークブックと変更されたコメント数</returns>
        public (Workbook Workbook, int Overwritten) GetLocation(IList<MappingViewNode> viewNodeList)
        {
            // 全キーの辞書の作成（マッピングされていないグループ名を削除したり、未確認項目を抽出するため）
            Dictionary<string, MappingViewNode> nodeDic = GetNodeDictionary(viewNodeList);

            // コメント除去とマッピングの取得
            int overwritten = 0;
            var newWorkbook = WorkbookManipulator.CopyWorkbook(_workbook);
            foreach (Worksheet sheet in newWorkbook.Worksheets)
            {
                // Comments are visited from the last index down, so RemoveAt does not shift the
                // ones still to be read.
                for (int commentIndex = sheet.Comments.Count - 1; commentIndex >= 0; commentIndex--)
                {
                    (bool remove, bool isOverwritten) = ProcessCellComment(sheet.Comments[commentIndex],
                        nodeDic, sheet.Index);
                    if (isOverwritten) overwritten++;
                    // A continued comment is shortened entry by entry, so any text left after
                    // its entries stays on the cell.
                    if (remove) sheet.Comments.RemoveAt(commentIndex);
                }
            }
            // 残りの項目の参照と正常かどうかの確認
            if (nodeDic != null)
            {
                // Nodes left in the dictionary were matched by no comment and are passed to
                // AssignItem(false).
                foreach (var viewNode in nodeDic.Values)
                {
                    viewNode.AssignItem(false);
                }
            }

            return (newWorkbook, overwritten);
        }

        /// <summary>
        /// マッピング表示版から、見つけるためのキー→ノードの辞書の作成
        /// </summary>
        private static Dictionary<string, MappingViewNode> GetNodeDictionary(IList<MappingViewNode> viewNodeList)
        {
            // A null list gives a null dictionary; comments are then still parsed and removed, but
            // no item is moved or counted.
            if (viewNodeList == null) return null;
            var nodeDic = new Dictionary<string, MappingViewNode>();
            MappingViewNode.TraverseNode(viewNodeList, node =>
            {
                if (node.MappingItem is null) return;
                // 項目
                var key = node.GetFullKey();
                // A later node with the same full key replaces the earlier one.
                nodeDic[key] = node;
            });
            return nodeDic;
        }

        /// <summary>
        /// 項目名の情報があるかどうかの確認
        /// </summary>
        private static bool HasItemInfo(string note)
        {
            // Uses the same format test that ProcessCellComment starts with: at least two lines, a
            // first line beginning with '@', and a second line matching the key pattern.
            if (note == null) return false;
            var lines = note.Split('\n');
            if (lines.Length < 2) return false;
            if (lines[0].Length < 1 || lines[0][0] != ItemSymbol) return false;
            return MappingItemRegex.IsMatch(lines[1]);
        }

        /// <summary>
        /// コメントを確認して該当マッピング表示項目があれば値を設定して、
        /// 必要に応じてコメントを削除する
        /// </summary>
        private static (bool remove, bool isOverwritten) ProcessCellComment(Comment comment,
            Dictionary<string, MappingViewNode> nodeDic, int sheetIndex)
        {
            // コメントからグループ名・項目名の取得
            var note = comment.Note;
            // Comments that are not in the item format are left untouched.
            if (note is null) return (false, false);
            var lines = note.Split('\n');
            if (lines.Length < 2) return (false, false);
            if (lines[0].Length < 1 || lines[0][0] != ItemSymbol) return (false, false);
            var match = MappingItemRegex.Match(lines[1]);
            if (!match.Success) return (false, false);
            var fullKey = match.Groups["FullKey"].Value;
            var isContinued = match.Groups["Continuation"].Value == ContinuationSymbol.ToString();
            // キーを辿ってマッピング表示項目の取得と割当ての確認
            bool isOverwritten = false;
            if (nodeDic != null)
            {
                // Removing the key makes a second comment with the same key count as overwritten
                // instead of moving the item again.
                if (nodeDic.TryGetValue(fullKey, out var viewNode))
                {
                    nodeDic.Remove(fullKey);
                    var item = viewNode.MappingItem;
                    item.SheetIndex = sheetIndex;
                    item.Row = comment.Row;
                    item.Column = comment.Column;
                    viewNode.AssignItem(true);
                }
                else
                {
                    // A key that no remaining node has is counted as overwritten.
                    isOverwritten = true;
                }
            }
            // 継続の解除
            if (isContinued)
            {
                // The first entry is dropped and the rest of the note is handled in turn.
                comment.Note = string.Join("\n", lines.Skip(2));
                // Recursion handles each chained entry in turn. For example, "@B\n(k2)+\n@A\n(k1)"
                // is cut to "@A\n(k1)", which parses and reports remove; if the rest does not
                // parse, the comment is kept.
                var rest = ProcessCellComment(comment, nodeDic, sheetIndex);
                return (rest.remove, isOverwritten || rest.isOverwritten);
            }
            // isContinued is false here, so this returns remove as true.
            return (!isContinued, isOverwritten);
        }

        #endregion // メソッド
    }
}
