/*
 * Builds an Excel form template on a new workbook's first sheet and, alongside it, a list of
 * mapping elements that record where each field's value belongs. A row and column cursor shared by
 * every write method moves down the sheet: the title first, then all enabled single fields, then
 * all enabled child-record bands, then all enabled reference tables, whatever their order in the
 * settings. Bands and reference tables go through GetMappingGroup, which lays out repeated blocks
 * and recurses into nested bands, and groups at the top layer are also kept so FixElements can
 * adjust their trailing margins. Generate must run before ResultWorkbook and ResultMappingData are
 * read.
 */
using Aspose.Cells;
using DataStructure;
using Main.Output.Mapping;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Collections;

namespace Main.Output.TemplateGenerating.GeneralForm
{
    public class GeneralFormGenerator
    {
        /// <summary>
        /// Both results stay null until Generate has finished building the sheet and the element
        /// list.
        /// </summary>
        public Workbook ResultWorkbook { get; private set; }
        public MappingData ResultMappingData { get; private set; }

        /// <summary>
        /// Written into every MappingItem as its sheet index; nothing in this class changes it from
        /// zero, matching the single worksheet that is written.
        /// </summary>
        int _sheetIndex;

        /// <summary>
        /// Write cursor shared by all methods: WriteString moves it right and NewLine moves it down
        /// and back to column 0. Both start at zero, so the title lands in the top-left cell.
        /// </summary>
        int _row;
        int _column;
        /// <summary>
        /// Cells of the worksheet being written; set at the start of Generate and needed by every
        /// drawing method.
        /// </summary>
        Cells _cells;
        
        /// <summary>
        /// 指示に従ってExcelテンプレートを生成する。
        /// </summary>
        public void Generate(GeneralFormSetting setting)
        {
            Workbook workbook = WorkbookManipulator.NewWorkbook();
            var sheet = workbook.Worksheets[0];
            sheet.PageSetup.PaperSize = PaperSizeType.PaperA4; // 用紙サイズ
            _cells = sheet.Cells;
            _cells.StandardWidth *= 2; // 全体的に列の幅を倍にする

            // Collects mapping items and groups in the order they are written; it becomes the
            // element array of the result.
            var elementList = new List<IMappingElement>();
            WriteTitle(setting.Table.Name ?? "", sheet);

            // Items are written by kind in three passes, so fields always come above bands and
            // bands above reference tables.
            foreach (var fieldItem in GetEnabledItems<GeneralFormSetting.FieldItem>(setting.Items))
                WriteOneField(fieldItem, elementList);

            foreach (var bandItem in GetEnabledItems<GeneralFormSetting.BandItem>(setting.Items))
                WriteChildRecords(bandItem, elementList);

            foreach (var refTableItem in GetEnabledItems<GeneralFormSetting.RefTableItem>(setting.Items))
                WriteRefTable(refTableItem, elementList, setting.Table);

            // Must run after every group exists, since it needs the complete list of top-layer
            // groups.
            FixElements();

            ResultWorkbook = workbook;
            ResultMappingData = MappingData.Create(MappingType.Form, 0, elementList.ToArray());
        }

        /// <summary>最後の要素の下の余白を、各階層の最後まで合わせる。</summary>
        void FixElements()
        {
            // Every top-layer group except the last gets one extra row of end margin; with three
            // groups the first two get MarginEnd 1 and the last keeps 0. With no groups Take(-1)
            // yields nothing.
            foreach (var group in _rootGroupList.Take(_rootGroupList.Count - 1))
                group.RepetitionSize.MarginEnd++;
        }

        /// <summary>
        /// Groups created at layer 0, in creation order; filled by CreateMappingGroup and read by
        /// FixElements.
        /// </summary>
        readonly List<MappingGroup> _rootGroupList = new List<MappingGroup>();

        void WriteRefTable(GeneralFormSetting.RefTableItem refTableItem, List<IMappingElement> elementList, ITable table)
        {
            // A blank line separates the block from what is above and the subtitle takes one more
            // row, which is why the group is created with two title lines.
            NewLine();
            WriteSubTitle(refTableItem.Name);
            var group = GetMappingGroup(refTableItem.Name, refTableItem, 0, 2);
            group.GroupType = MappingGroupType.RefTable;
            // RefTableInfo is built while the lock from BeginAccessLock is held; the lock is
            // released when the using block ends.
            using (table.Db.BeginAccessLock())
            {
                group.RefTableInfo = new RefTableInfo(refTableItem.RefTable, refTableItem.RefField, table);
            }
            elementList.Add(group);
        }

        void WriteChildRecords(GeneralFormSetting.BandItem bandItem, List<IMappingElement> elementList)
        {
            // Same layout as a reference table block: blank line, subtitle, then a top-layer group
            // with two title lines.
            NewLine();
            WriteSubTitle(bandItem.Name);
            WriteBand(bandItem, elementList, layer: 0, titleLines: 2);
        }

        void WriteBand(GeneralFormSetting.BandItem bandItem, List<IMappingElement> elementList, int layer, int titleLines = 1)
        {
            MappingGroup group = GetMappingGroup(bandItem.Name, bandItem, layer, titleLines);
            group.GroupType = MappingGroupType.ChildRecords;
            group.Band = bandItem.Band;
            // elementList is null for bands nested in a second or later repetition, so only the
            // first repetition's groups enter the mapping, although cells are still laid out for
            // all of them.
            elementList?.Add(group);
        }

        //繰り返し領域１，２
        /*
        論理上のTableのレイアウト例

        1(roop)       Aaa|Bbb|Ccc
        2(横roop)    |ddd|eee|fff
        1(roop)       AAA|BBB|CCC
        2(横roop)    |DDD|EEE|FFF
        １     　    ⇒|Ddd|eee|fff
                       |DDd|EEe|FFf
                       |DDD|EEE|FFF
                       |DDd|EEe|FFf
                       |DDD|EEE|FFF

         roopの仕組み:列の数を増やし、再帰呼びで文字列を取得
        */

        MappingGroup GetMappingGroup(string layerName, GeneralFormSetting.AbstractRepeatItem repeatItem, int layer, int titleLines = 1)
        {
            // Receives only the elements from the first repetition; later repetitions draw cells
            // without adding mappings.
            var mappingElements = new List<IMappingElement>();

            // At layer 0 baseColumn is -1, so fields start in column 0 and no label column is
            // written; at layer n fields start in column n with the band name in column n-1.
            int baseColumn = layer - 1;
            // Kept so the label column can be merged over all rows this band used.
            int startRow = _row;

            if (layer > 0)
            {
                _column = baseColumn;
                WriteString(layerName);   //列名を記入
            }

            //リストの各項目
            int repeat = repeatItem.RepetitionMethod == RepetitionMethod.InsertRows ?
                            1 : repeatItem.RepetitionMax.GetValueOrDefault(1);
            // InsertRows lays out one block; otherwise the block is repeated RepetitionMax times,
            // or once when unset. With RepetitionMax 3 and one single-value field, the first pass
            // writes a name row and a value row and each later pass one bordered row, four rows in
            // all.
            for (int i = 0; i < repeat; i++)
            {
                //縦列単位(roop 1)
                _column = baseColumn + 1;
                // Only the first pass hands on the real list; later passes pass null so
                // WriteGroupField skips the name row and WriteBand skips adding its group.
                List<IMappingElement> firstMappingElements = i == 0 ? mappingElements : null;
                bool hasFields = false;

                //列として並べるもの
                foreach (var fieldItem in GetEnabledItems<GeneralFormSetting.FieldItem>(repeatItem.Items))
                {
                    WriteGroupField(fieldItem, firstMappingElements);
                    hasFields = true;
                }

                //条件によっては、改行をする。行単位にする（行列入れ代える）場合は、NewLine()実行（roop 2）
                if (hasFields)
                    NewLine(firstMappingElements != null ? 2 : 1);

                //列名の記入と、再起
                foreach (var bandItem in GetEnabledItems<GeneralFormSetting.BandItem>(repeatItem.Items))
                    WriteBand(bandItem, firstMappingElements, layer: layer + 1);
            }

            //セルを結合して、罫線を引く
            if (layer > 0)
                MergeCells(baseColumn, startRow, 1, _row - startRow, border: true);

            // Built after the layout loop so the element list is complete.
            return CreateMappingGroup(repeatItem, titleLines, layer, mappingElements);
        }

        MappingGroup CreateMappingGroup(GeneralFormSetting.AbstractRepeatItem repeatItem, int titleLines, int layer, List<IMappingElement> list)
        {
            // The title line count becomes the leading margin; the end margin starts at 0 and may
            // be raised by FixElements.
            var group = new MappingGroup()
            {
                RepetitionMethod = repeatItem.RepetitionMethod,
                RepetitionMax = repeatItem.RepetitionMax,
                RepetitionSize = GetRepetitionSize(titleLines),
                Elements = list.ToArray()
            };
            if (layer == 0)
                _rootGroupList.Add(group);
            return group;
        }

        static IEnumerable<T> GetEnabledItems<T>(IList<GeneralFormSetting.IItem> items) where T : GeneralFormSetting.IItem
        {
            // A null item list is treated as empty.
            if (items == null)
                return new T[0];
            // Disabled items are dropped before filtering by type, and the settings order is kept
            // within each kind.
            return items
                .Where(i => i.IsEnabled)
                .OfType<T>();
        }

        static RepetitionSize GetRepetitionSize(int titleLines)
        {
            return new RepetitionSize()
            {
                MarginBegin = titleLines,
                MarginEnd = 0,
                PaddingBegin = 0,
                PaddingEnd = 0
            };
        }

        void WriteGroupField(GeneralFormSetting.FieldItem fieldItem, List<IMappingElement> elementList)
        {
            // Row points one below the cursor, where the value row sits under the item-name row.
            var column = new MappingItem()
            {
                SheetIndex = _sheetIndex,
                Row = _row + 1,
                Column = _column,
                ValueInfo = new MappingFieldValueInfo
                {
                    Field = fieldItem.Field,
                    MultiValueInfo = GetMultiValueInfo(fieldItem, RepeatOrientation.Horizontal)
                }
            };

            // A multi-value field spreads across CountMax adjacent columns, so 3 values take three
            // cells; a single-value field takes one.
            int width = column.ValueInfo.MultiValueInfo?.CountMax ?? 1;
            int topRow = _row;

            if (elementList != null) // write the item-name
            {
                // A step of 0 keeps the column, so the value cells below start under the name.
                WriteString(fieldItem.Name, 0);    //項目名を記入
                elementList.Add(column);
                // The name row gets only an outline across the full width; the value row below
                // then gets a border around every cell.
                SetCellBorder(_column, topRow++, width, 1, borderBetween: false);
            }
            SetCellBorder(_column, topRow, width, 1, borderBetween: true);
            _column += width;
        }

        /// <summary>
        /// Writes a label in one column and its value to the right of it, then moves the cursor
        /// below the block.
        /// </summary>
        void WriteOneField(GeneralFormSetting.FieldItem fieldItem, List<IMappingElement> elementList)
        {
            // write item-name
            WriteString(fieldItem.Name);

            // 実際値はその右へ書く
            var column = new MappingItem()
            {
                SheetIndex = _sheetIndex,
                Row = _row,
                Column = _column,
                ValueInfo = new MappingFieldValueInfo
                {
                    Field = fieldItem.Field,
                    MultiValueInfo = GetMultiValueInfo(fieldItem)
                }
            };

            elementList.Add(column);

            // Multi-value fields stack vertically here, taking CountMax rows.
            int height = column.ValueInfo.MultiValueInfo?.CountMax ?? 1;
            if (fieldItem.Field.GetActualDataType() == DataType.ShortText)
            {
                // A short-text field always takes three rows as one merged, top-aligned, wrapping
                // cell, whatever its value count.
                height = 3; // テキスト欄は3行
                var style = _cells[_row, _column].GetStyle();
                style.VerticalAlignment = TextAlignmentType.Top;
                style.IsTextWrapped = true;
                var range = _cells.CreateRange(_row, _column, height, 1);
                range.Merge();
                range.SetStyle(style);
            }

            // 罫線
            SetCellBorder(_column - 1, _row, 1, height, borderBetween: false);
            // The name column to the left gets an outline only; the value column gets lines
            // between cells.
            SetCellBorder(_column, _row, 1, height, borderBetween: true);

            // Moves the cursor past every row the value uses.
            NewLine(height);
        }

        /// <summary>
        /// Null for single-value fields, which callers read as a width or height of 1. Fields
        /// inside groups pass Horizontal; single fields use the default Vertical.
        /// </summary>
        static MappingMultiValueInfo GetMultiValueInfo(GeneralFormSetting.FieldItem fieldItem, RepeatOrientation orientation = RepeatOrientation.Vertical) => fieldItem.Field.IsMultiValue ?
                    new MappingMultiValueInfo()
                    {
                        CountMax = fieldItem.ValueCount,
                        RepeatOrientation = orientation
                    }
                    : null;

        /// <summary>セルを結合し、必要なら罫線を引く</summary>
        void MergeCells(int column, int row, int width, int height, bool border = false)
        {
            // Only merges taller than one row get vertical centering, applied to the top-left cell
            // whose style the merged area shows.
            if (height > 1)
            {
                var cell = _cells[row, column];
                var style = cell.GetStyle();
                style.VerticalAlignment = TextAlignmentType.Center;
                cell.SetStyle(style);
            }

            _cells.Merge(row, column, height, width);
            if (border)
                SetCellBorder(column, row, width, height, borderBetween: false);
        }

        /// <summary>
        /// Styles each cell of the width by height block. With borderBetween every cell gets all
        /// four sides, forming a grid; without it only outer edges are drawn, so width 3 and height
        /// 1 give a left side on the first cell, a right side on the third and top and bottom on
        /// all three.
        /// </summary>
        void SetCellBorder(int column, int row, int width, int height, bool borderBetween = true, CellBorderType borderType = CellBorderType.Thin, Color? borderColor = null)
        {
            var color = borderColor ?? Color.Black;
            for (var x = 0; x < width; x++)
            {
                for (var y = 0; y < height; y++)
                {
                    var cell = _cells[row + y, column + x];
                    var style = cell.GetStyle();
                    if (borderBetween || x == 0)
                        SetBorderStyle(style, BorderType.LeftBorder, borderType, color);
                    if (borderBetween || x == width - 1)
                        SetBorderStyle(style, BorderType.RightBorder, borderType, color);
                    if (borderBetween || y == 0)
                        SetBorderStyle(style, BorderType.TopBorder, borderType, color);
                    if (borderBetween || y == height - 1)
                        SetBorderStyle(style, BorderType.BottomBorder, borderType, color);
                    cell.SetStyle(style);
                }
            }
        }

        static void SetBorderStyle(Style style, BorderType borderType, CellBorderType border, Color color)
        {
            style.Borders[borderType].LineStyle = border;
            style.Borders[borderType].Color = color;
        }

        void WriteTitle(string title, Worksheet sheet)
        {
            //タイトル
            var cell = _cells[_row, _column];
            var style = cell.GetStyle();
            // The title font is enlarged 1.5 times, and AutoFitRow afterwards lets the row grow to
            // fit it.
            style.Font.DoubleSize *= 1.5;            
            cell.SetStyle(style);
            WriteString(title);
            sheet.AutoFitRow(_row);
            // Two lines leave an empty row below the title.
            NewLine(2);            
        }

        void WriteSubTitle(string subTitle)
        {
            WriteString(subTitle);
            NewLine();
        }

        /// <summary>
        /// next is how many columns the cursor moves after writing; 0 keeps it on the written cell.
        /// </summary>
        void WriteString(string str, int next = 1)
        {
            _cells[_row, _column].PutValue(str);
            _column += next;
        }

        void NewLine(int count = 1)
        {
            // Resets the column to 0, so every new line starts at the left edge.
            _row += count;
            _column = 0;
        }
    }
}
