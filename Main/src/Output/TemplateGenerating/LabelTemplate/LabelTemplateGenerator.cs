/*
 * Builds a new Aspose.Cells workbook whose first sheet is sized so that a grid of labels lands on
 * the chosen paper, plus mapping data that says which cells receive item values. Generate checks
 * the paper and padding, then sets the paper size, orientation and margins. It converts millimetre
 * lengths into column widths and row heights one label at a time, and records the first label's
 * base cell, extent and spacing in a LabelSettingData. It then copies the settings sheet's cell
 * styles and merges into every label and maps each item to a cell of the first label. The static
 * length helpers throw on the first problem, or with an error list they collect every message and
 * substitute fallback values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Aspose.Cells;
using CommonData;
using DataStructure;
using Main.Output.Mapping;
using UtilitiesLib.Basic;
using UtilitiesLib.Collections;

namespace Main.Output.TemplateGenerating.LabelTemplate
{
	internal class LabelTemplateGenerator
	{
		public Workbook ResultWorkbook { get; private set; }

		public MappingData ResultMappingData { get; private set; }

		/// <summary>
		/// Every helper here is called without an error list, so any invalid setting ends in an
		/// InvalidOperationException. Only visualFactor.X is read: it goes to the column setter and
		/// to the maximum column width.
		/// </summary>
		public void Generate(LabelTemplateSetting setting, ITable table, Worksheet settingWorksheet, Point visualFactor)
		{
			// Converts a right or bottom margin from mm to the centimetres PageSetup uses, first
			// taking off 1 mm and flooring at zero: 5 mm gives 0.4, 0.5 mm gives 0, and no value
			// gives 0.
			double GetMargin(double? mm)
			{
				if (!mm.HasValue)
				{
					return 0d;
				}
				return Math.Max(0d, (mm.Value - 1d) / 10d);
			}

			Workbook workbook = WorkbookManipulator.NewWorkbook();
			Worksheet targetWorksheet = workbook.Worksheets[0];

				PageSetup pageSetup = targetWorksheet.PageSetup;

				var paperSetting = setting.PaperSetting;

				ValidatePaperSetting(paperSetting);

                pageSetup.PaperSize = paperSetting.PaperSize;
                pageSetup.Orientation = paperSetting.IsRotated
                                            ? PageOrientationType.Landscape
                                            : PageOrientationType.Portrait;

                // Only a custom size takes explicit dimensions, converted from mm to the inches
                // CustomPaperSize expects.
                if (pageSetup.PaperSize == PaperSizeType.Custom)
				{
					double width = ConstData.MillimeterToInch(paperSetting.Width);
					double height = ConstData.MillimeterToInch(paperSetting.Height);

					pageSetup.CustomPaperSize(width, height);
				}

				//余白
				pageSetup.LeftMargin = paperSetting.MarginLeft / 10d;
				// Left and top margins are plain mm divided by 10, without the 1 mm deduction
				// GetMargin applies to the right and bottom margins.
				pageSetup.TopMargin = paperSetting.MarginTop / 10d;
				pageSetup.RightMargin = GetMargin(paperSetting.GetMarginRight());
				pageSetup.BottomMargin = GetMargin(paperSetting.GetMarginBottom());

			LabelSettingData resultData = new LabelSettingData();
			resultData.HorizontalCount = paperSetting.LabelMatrix.Columns;
			resultData.VerticalCount = paperSetting.LabelMatrix.Rows;

			// bcs and brs stay -1 unless at least one label column and one label row are laid out;
			// GetMappingElements treats a remaining -1 as no label output.
			int bcs = -1, brs = -1;
			Cells cs = targetWorksheet.Cells;

			LabelItemsSetting itemSetting = setting.ItemSetting;
            LabelTemplateGenerator.VerifyLabelPadding(itemSetting.LabelPadding);

            //ここから寸法演算

            double spX = paperSetting.LabelSize.Width + paperSetting.LabelSpacing.Width;

            // Item widths in mm are computed once and reused for every label column; any sizing
            // problem throws here.
            IList<double> rmColumns = GetRealMmColumns(paperSetting, itemSetting, visualFactor.X);

            {
                CellColumnWidthSetter setter = new CellColumnWidthSetter(cs, visualFactor.X);

                // Each label column starts at a logical offset of spX times its index, so 50 mm
                // labels with 3 mm gaps start at 0, 53 and 106 mm.
                for (int i2 = 0; i2 < paperSetting.LabelMatrix.Columns; i2++)
                {
                    //mm => column

                    setter.LogicalPositionMm = spX * i2;
                    if (i2 == 0)
                    {
                        // BaseColumn is where the first label begins, before its left padding.
                        resultData.BaseColumn = setter.Column;
                    }

                    {
                        //indent
                        setter.SetAndAddColumnWidth(itemSetting.LabelPadding.Left);
                        if (i2 == 0)
                        {
                            // bcs is the setter's column after the left padding step, i.e. the
                            // first label's first item column.
                            bcs = setter.Column;
                        }

                        foreach (double vl in rmColumns)
                        {
                            // A false return means an item width could not be placed, so
                            // generation stops; the padding and spacing steps treat a false result
                            // as nothing placed rather than an error.
                            if (!setter.SetAndAddColumnWidth(vl))
                            {
                                throw new InvalidOperationException("幅が小さ過ぎる項目があります。");
                            }
                        }

                        //indent
                        setter.SetAndAddColumnWidth(itemSetting.LabelPadding.Right);
                        if (i2 == 0)
                        {
                            // Width is the number of columns the first label spans from
                            // BaseColumn, padding included.
                            resultData.Width = setter.Column - resultData.BaseColumn;
                        }
                    }
                    //label間
                    if (i2 < paperSetting.LabelMatrix.Columns - 1)
                    {
                        // The gap is checked and placed only between labels, so the last label
                        // column gets no trailing gap.
                        if (paperSetting.LabelSpacing.Width > CellColumnWidthSetter.GetMaxWidthMm(1))
                        {
                            throw new InvalidOperationException("ラベル間隔(横)が大き過ぎます。");
                        }

                        if (setter.SetAndAddColumnWidth(paperSetting.LabelSpacing.Width))
						{
							if (i2 == 0)
							{
                                // HorizontalSpacing is set only when the first gap was actually
                                // placed as a column.
                                resultData.HorizontalSpacing = 1;
                            }
						}
					}
				}

				// Rows repeat the column pass with CellRowHeightSetter, its fixed maximum height
				// and no visual factor.
				double spY = paperSetting.LabelSize.Height + paperSetting.LabelSpacing.Height;

                IList<double> rmRows = GetRealMmRows(paperSetting, itemSetting);


                CellRowHeightSetter setterR = new CellRowHeightSetter(cs);

                for (int i3 = 0; i3 < paperSetting.LabelMatrix.Rows; i3++)
                {
                    //mm => row
                    setterR.LogicalPositionMm = spY * i3;
                    if (i3 == 0)
                    {
                        resultData.BaseRow = setterR.Row;
                    }


                    {
                        setterR.SetAndAddRowHeight(itemSetting.LabelPadding.Top);
                        if (i3 == 0)
                        {
                            // brs is the first label's first item row, after its top padding.
                            brs = setterR.Row;
                        }
                        foreach (double vl in rmRows)
                        {
                            if (!setterR.SetAndAddRowHeight(vl))
                            {
                                throw new InvalidOperationException("高さが小さ過ぎる項目があります。");
                            }
                        }
                        setterR.SetAndAddRowHeight(itemSetting.LabelPadding.Bottom);
                        if (i3 == 0)
                        {
                            // Height is the number of rows the first label spans from BaseRow,
                            // padding included.
                            resultData.Height = setterR.Row - resultData.BaseRow;
                        }

                    }

                    if (i3 < paperSetting.LabelMatrix.Rows - 1)
                    {
                        // As with columns, only gaps between label rows are checked and placed.
                        if (paperSetting.LabelSpacing.Height > CellRowHeightSetter.MaxHeightMm)
                        {
                            throw new InvalidOperationException("ラベル間隔(縦)が大き過ぎます。");
                        }

                        if (setterR.SetAndAddRowHeight(paperSetting.LabelSpacing.Height))
                        {
                            if (i3 == 0)
                            {
                                // VerticalSpacing is set only when the first vertical gap was
                                // placed as a row.
                                resultData.VerticalSpacing = 1;
                            }
                        }
                    }
                }

				//各ラベルへ設定シートのレイアウトをコピー
				for (int h = 0; h < resultData.HorizontalCount; h++)
				{
					for (int v = 0; v < resultData.VerticalCount; v++)
					{
						// Each label receives the settings sheet's item grid from its top-left
						// cell, placed relative to the first label's item cell by the unit counts
						// in resultData.
						int dstCol = bcs + h * resultData.HorizontalUnits;
						int dstRow = brs + v * resultData.VerticalUnits;
						CopyCellLayout(settingWorksheet.Cells, 0, 0, cs, dstCol, dstRow,
							itemSetting.ColumnCount, itemSetting.RowCount);
					}
				}

				// Item cells are mapped for the first label only; the counts and spacing in
				// resultData describe how the other labels repeat.
				IMappingElement[] elements = GetMappingElements(itemSetting, bcs, brs, table);

				// The results are assigned only after every step has succeeded, so an exception
				// leaves the previous results unchanged.
				ResultWorkbook = workbook;
				ResultMappingData = MappingData.Create(MappingType.Label, 0, elements, resultData);
			}
		}

        /// <summary>
        /// Copies styles only, not values, over the columnCount by rowCount rectangle, then
        /// recreates the source merges clipped to that rectangle.
        /// </summary>
        private static void CopyCellLayout(Cells srcCells, int srcCol, int srcRow,
            Cells dstCells, int dstCol, int dstRow,
            int columnCount, int rowCount)
        {
            //1. タイトル・罫線などのコピー

            {
                for (int c = 0; c < columnCount; c++)
                {
                    for (int r = 0; r < rowCount; r++)
                    {
                        Cell sc = srcCells[srcRow + r, srcCol + c];
                        Cell dc = dstCells[dstRow + r, dstCol + c];

                        Aspose.Cells.Style st = sc.GetStyle();
                        dc.SetStyle(st);
                    }
                }
            }

            //2. 結合も。

            foreach (CellArea sa in srcCells.MergedCells)
            {
                // Every merged area of the source sheet is clipped and shifted; one lying wholly
                // outside the rectangle ends with a non-positive size and is skipped below.
                var da = GetTargetArea(sa, srcCol, srcRow, dstCol, dstRow, columnCount, rowCount);
                int columns = da.EndColumn - da.StartColumn + 1;
                int rows = da.EndRow - da.StartRow + 1;
                if (columns > 0 && rows > 0)
                {
                    dstCells.Merge(da.StartRow, da.StartColumn, rows, columns);
                }
            }
        }

        /// <summary>
        /// Example: a merge over columns 1 to 4 and row 0, with srcCol 0 and columnCount 3, clips
        /// to columns 1 to 2; with dstCol 10 it becomes columns 11 to 12.
        /// </summary>
        private static CellArea GetTargetArea(CellArea area,
            int srcCol, int srcRow, int dstCol, int dstRow, int columnCount, int rowCount)
        {
            CellArea result = new CellArea
            {
                StartColumn = Math.Max(area.StartColumn, srcCol),
                StartRow = Math.Max(area.StartRow, srcRow),
                EndColumn = Math.Min(area.EndColumn, srcCol + columnCount - 1),
                EndRow = Math.Min(area.EndRow, srcRow + rowCount - 1)
            };
            int offsetX = dstCol - srcCol;
            int offsetY = dstRow - srcRow;
            result.StartColumn += offsetX;
            result.StartRow += offsetY;
            result.EndColumn += offsetX;
            result.EndRow += offsetY;
            return result;
        }


        /// <summary>
        /// A null setting and any InvalidOperationException from Validate both surface as one
        /// exception whose message includes the inner message.
        /// </summary>
        private static void ValidatePaperSetting(LabelPaperSetting paperSetting)
        {
            if (paperSetting == null)
            {
                throw new InvalidOperationException("ラベル用紙を指定して下さい。");
            }
            try
            {
                paperSetting.Validate();
            }
            catch (InvalidOperationException ex)
            {
                throw new InvalidOperationException("ラベル用紙の設定が不正です：" + ex.Message, ex);
            }
        }

        private static IMappingElement[] GetMappingElements(
                                        LabelItemsSetting itemSetting, int startColumn, int startRow,
                                        ITable table)
        {
            // Reached when the label matrix had no columns or no rows, so the layout loops never
            // set the start cell.
            if (startColumn < 0 || startRow < 0)
            {
                throw new InvalidOperationException("ラベル出力がありません。");
            }

            int columns = itemSetting.ColumnCount;
            int rows = itemSetting.RowCount;

            List<IMappingElement> list = new List<IMappingElement>();
            // One creator over the table's root band builds the value info for every item.
            ValueInfoCreator vic = new ValueInfoCreator(table.GetRootBand(), 0L);
            foreach (KeyValuePair<DataMatrixKey, LabelItemSetting> pair in itemSetting.ItemMatrix)
            {
                var key = pair.Key;
                var item = pair.Value;

                // Items whose grid key falls outside ColumnCount by RowCount are dropped without
                // an error.
                if (key.Column < 0 || key.Column >= columns)
                {
                    continue;
                }
                if (key.Row < 0 || key.Row >= rows)
                {
                    continue;
                }

                MappingValueInfo vi = vic.Create(item.CustomItemInfo);

                MappingItem mi = new MappingItem();
                mi.SheetIndex = 0;
                mi.Row = startRow + key.Row;
                mi.Column = startColumn + key.Column;
                mi.ValueInfo = vi;
                list.Add(mi);
            }
            return list.ToArray();

        }


        /// <summary>
        /// Each side must be 0 or at least 1 mm: 0 and 2 pass, 0.5 and -1 fail. With an error list
        /// all four sides are checked; without one, the first bad side throws.
        /// </summary>
        public static void VerifyLabelPadding(Thickness padding, IList<string> errorList = null)
        {
            VerifyLabelPaddingOne(padding.Left, "左", errorList);
            VerifyLabelPaddingOne(padding.Top, "上", errorList);
            VerifyLabelPaddingOne(padding.Right, "右", errorList);
            VerifyLabelPaddingOne(padding.Bottom, "下", errorList);
        }

        private static void VerifyLabelPaddingOne(double mm, string name, IList<string> errorList)
        {
            if (mm < 0 || (0 < mm && mm < 1))
            {
                AddError(errorList, "ラベル内余白の" + name + "が不正です。0 か 1mm 以上を指定して下さい。");
            }
        }

        /// <summary>
        /// The available width is the label width minus left and right padding, e.g. 50 - 2 - 2 =
        /// 46 mm. It is split among ColumnCount items, each capped at the column maximum for the
        /// visual factor.
        /// </summary>
        public static IList<double> GetRealMmColumns(
            LabelPaperSetting paperSetting,LabelItemsSetting itemSetting, double visualFactorX,
            IList<string> errorList = null)
        {
            return GetRealMmLengthList(
                paperSetting.LabelSize.Width - itemSetting.LabelPadding.Left - itemSetting.LabelPadding.Right, 
                itemSetting.Columns, itemSetting.ColumnCount, 
                ItemLengthType.Width,
                CellColumnWidthSetter.GetMaxWidthMm(visualFactorX),
                errorList);
        }

        /// <summary>
        /// Same as the column case, using label height, top and bottom padding and the fixed row
        /// maximum.
        /// </summary>
        public static IList<double> GetRealMmRows(
            LabelPaperSetting paperSetting, LabelItemsSetting itemSetting,
            IList<string> errorList = null)
        {
            return GetRealMmLengthList(
                paperSetting.LabelSize.Height - itemSetting.LabelPadding.Top - itemSetting.LabelPadding.Bottom,
                itemSetting.Rows, itemSetting.RowCount,
                ItemLengthType.Height,
                CellRowHeightSetter.MaxHeightMm,
                errorList);
        }
        /// <summary>
        /// Fixed millimetre items are taken first; relative items then share what remains in
        /// proportion to their values. A missing Value counts as 10 for both units.
        /// </summary>
        private static IList<double> GetRealMmLengthList(
                            double totalMm, IList<LabelItemSize> items, int count, 
                            ItemLengthType lengthType,                            
                            double maxMm, IList<string> errorList)
        {
            double[] lengths = new double[count];

            string lengthName = NameAttribute.GetName(lengthType);

            // This only reports; the calculation goes on, so the collected errors can include more
            // than this one.
            if(totalMm < 1)
            {
                AddError(errorList, "ラベルの" + lengthName + "が小さ過ぎるか、" + lengthName + "方向の余白が大き過ぎて、項目が出力出来ません。");
            }


            double restMm = totalMm;
            double relativeSum = 0;

            for (int i = 0; i < count; i++)
            {
                var size = items[i];

                switch (size.Unit.GetValueOrDefault())
                {
                    case LabelItemSizeUnit.RelativeValue:
                        {
                            double value = size.Value ?? 10;
                            if (value <= 0)
                            {
                                // The fallback of 0.1 mm lets the calculation continue when errors
                                // are collected instead of thrown.
                                AddError(errorList, "項目の" + lengthName + "(相対値)は 0 より大きい値を指定して下さい。");
                                value = 0.1;
                            }
                            relativeSum += value;
                            break;
                        }
                    case LabelItemSizeUnit.Millimeter:
                        {
                            double value = size.Value ?? 10;
                            if (value < 1)
                            {
                                AddError(errorList, "項目の" + lengthName + "(mm)は 1 以上の値を指定して下さい。");
                                value = 1;
                            }
                            lengths[i] = value;
                            restMm -= value;
                            break;
                        }
                }
            }

            // Fixed items may exceed the space by up to 0.1 mm without an error. Past that, the
            // remainder is reset to 1 mm so relative items still get a positive share.
            if (restMm < -0.1)
            {
                AddError(errorList, "項目の" + lengthName + "の合計がラベルサイズを超えています。");
                restMm = 1;
            }

            // Example: 46 mm with items [10 mm, relative 10, relative 30] leaves 36 mm at 0.9 mm
            // per unit, giving 10, 9 and 27 mm.
            if (relativeSum > 0)
            {
                double onePerRelative = restMm / relativeSum;
                for (int i = 0; i < count; i++)
                {
                    var size = items[i];
                    if (size.Unit == LabelItemSizeUnit.RelativeValue)
                    {
                        double value = (size.Value ?? 10) * onePerRelative;
                        lengths[i] = value;
                        restMm -= value;
                    }
                }
            }

            // Whatever is left, rounding residue or all the free space when no item is relative,
            // goes to the last item; 46 mm with two 10 mm items makes the last one 36 mm.
            lengths[count - 1] += restMm;

            // Final pass: a length of 0.99 mm or less becomes 1 mm, and one over maxMm is capped
            // at maxMm, with a different message when there is only one item.
            for (int i = 0; i < lengths.Length; i++)
            {
                if (lengths[i] <= 0.99)
                {
                    AddError(errorList, "項目の" + lengthName + "が小さ過ぎます。");
                    lengths[i] = 1;
                }
                else if (lengths[i] > maxMm)
                {
                    string message = lengths.Length <= 1
                                        ? "一つの項目の" + lengthName + "が大き過ぎます。項目を分割して下さい。"
                                        : lengthName + "が大き過ぎる項目があります。";

                    AddError(errorList, message);
                    lengths[i] = maxMm;
                }
            }

            return lengths;
        }


        /// <summary>
        /// With no list, the first message throws and stops the caller; with a list, messages are
        /// collected and the caller continues with its fallback values.
        /// </summary>
        private static void AddError(IList<string> errorList, string message)
        {
            if (errorList != null)
            {
                errorList.Add(message);
            }
            else
            {
                throw new System.InvalidOperationException(message);
            }

        }
	}
}
