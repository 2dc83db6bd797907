/*
 * Tracks the mapping elements highlighted on a GridDesktop and redraws them in layers: up to two
 * special elements, per-sheet lists of normal items, and one background. Begin(type) restores the
 * layers selected by type from the top down and returns a disposer that redraws them from the
 * bottom up, then refreshes the grid. Restoring uses the elements held when Begin is called, and
 * drawing uses those held when the disposer runs, so elements swapped in between are the ones
 * drawn. Initialize must run first, because it sizes the per-sheet lists that GetSheet uses to
 * accept sheet indices.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.CompilerServices;
using Aspose.Cells.GridDesktop;
using Aspose.Cells.GridDesktop.Data;
using UtilitiesLib;

namespace Main.Output.Mapping
{
    public class GridDesktopManipulator
    {
        public GridDesktop Desktop { get; }
        /// <summary>
        /// Normal item skipped by both restore and redraw in Begin, so whatever it last drew stays
        /// on the sheet; it is compared by reference.
        /// </summary>
        public MappingItem ExcludedNormalElement { get; set; }

        /// <summary>
        /// Shared font color for every element; Normal items also use it as their border color.
        /// </summary>
        private static readonly Color FontColor = Color.FromArgb(255, 100, 60);

        private static readonly Color ActiveBorderColor = Color.FromArgb(205, 129, 26);
        private static readonly Color HoverBorderColor = Color.FromArgb(140, 166, 201);
        private static readonly Color NormalBorderColor = FontColor;

        private static readonly Color GroupBackColor = Color.White;
        private static readonly Color ActiveBackColor = Color.FromArgb(244, 199, 66);
        private static readonly Color HoverBackColor = Color.FromArgb(203, 219, 239);
        private static readonly Color NormalBackColor = Color.FromArgb(255, 240, 200);
        private static readonly Color BackgroundColor = Color.Gray;

        /// <summary>
        /// Fill pattern used only by the background layer; every other element keeps
        /// DrawingElement's Solid default.
        /// </summary>
        private static readonly GridBackgroundType BackgroundType = GridBackgroundType.LightUp;

        /// <summary>
        /// Slots addressed by (int)DrawingElementType, so only types with value 0 or 1 can be
        /// stored; a lower index is drawn later and ends up on top.
        /// </summary>
        private readonly DrawingElement[] _specialElements = new DrawingElement[2];
        /// <summary>
        /// One list per worksheet, created by Initialize. Its length is the sheet count GetSheet
        /// accepts, so before Initialize every sheet index is rejected.
        /// </summary>
        private List<DrawingElement>[] _drawingNormalElementLists = new List<DrawingElement>[0];
        private DrawingElement _backgroundElement;
        private DrawingElementType _drawingElementType = DrawingElementType.None;

        public GridDesktopManipulator(GridDesktop gridDesktop)
        {
            Desktop = gridDesktop;
        }

        /// <summary>
        /// Drops every special and normal element and rebuilds empty lists for the current
        /// worksheet count; the background element is kept, and cells already drawn are not
        /// reverted here.
        /// </summary>
        public void Initialize()
        {
            ExcludedNormalElement = null;

            for (var i = 0; i < _specialElements.Length; i++)
            {
                _specialElements[i] = null;
            }

            var sheetCount = Desktop.Worksheets.Count;
            var activeElementLists = new List<DrawingElement>[sheetCount];
            for (var i = 0; i < sheetCount; i++)
            {
                activeElementLists[i] = new List<DrawingElement>();
            }
            _drawingNormalElementLists = activeElementLists;
            _drawingElementType = DrawingElementType.None;
        }

        /// <summary>
        /// 指定セルの描画要素を探す。
        /// </summary>
        /// <remarks>
        /// 前提：各描画要素は座標が重ならず十分に離れていること。
        ///       そのため、特定の1つのセルに対する描画要素は最大で1つとなる。
        /// </remarks>
        /// <param name="sheetIndex">シートのインデックス</param>
        /// <param name="column">シート列</param>
        /// <param name="row">シート行</param>
        /// <param name="type">描画要素の種類</param>
        /// <returns></returns>
        public IMappingElement FindMappingItemElement(int sheetIndex, int column, int row, DrawingElementType type)
        {
            // 特殊要素
            for (var i = Math.Max(0, (int)type); i < _specialElements.Length; i++)
            {
                // The scan starts at slot (int)type, clamped to 0, so a type skips special slots
                // with lower indices; e.g. a type of value 1 checks only slot 1. Empty slots give
                // null, which EqualsItemLocation rejects.
                var element = _specialElements[i]?.MappingElement;
                if (EqualsItemLocation(element, sheetIndex, column, row))
                {
                    return element;
                }
            }

            // 通常要素
            if (sheetIndex < _drawingNormalElementLists.Length)
            {
                // Normal items are searched only in the given sheet's list, and an index at or
                // past the list count finds nothing.
                foreach (var drawingElement in _drawingNormalElementLists[sheetIndex])
                {
                    var element = drawingElement.MappingElement;
                    if (EqualsItemLocation(element, sheetIndex, column, row))
                    {
                        return element;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Matches only Item elements whose rectangle starts exactly at the given sheet, column and
        /// row; groups, and item cells other than the top-left one, never match.
        /// </summary>
        private static bool EqualsItemLocation(IMappingElement mappingElement, int sheetIndex, int column, int row)
        {
            if (mappingElement != null && mappingElement.ElementType == MappingElementType.Item)
            {
                var elementRect = mappingElement.ElementRect;
                if (elementRect.SheetIndex == sheetIndex && elementRect.Column == column && elementRect.Row == row)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 現在ある要素を書き換え開始する。
        /// </summary>
        public IDisposable Begin(DrawingElementType type)
        {
            _drawingElementType = type;
            // maxIndex is type's value capped at the last slot, so with two slots any type of
            // value 1 or more covers both. Restoring runs top layer first (slot 0, slot 1,
            // normals, background), the reverse of drawing. Each element's recorded old state
            // includes the layers drawn beneath it, so undoing them in this order returns the
            // cells to their state before those layers were drawn.
            var maxIndex = Math.Min((int)type, _specialElements.Length - 1);
            for (var i = 0; i <= maxIndex; i++)
            {
                _specialElements[i]?.Restore();
            }

            // Each higher type includes every lower layer: types at or above Normal also restore
            // normal items, and types at or above Background also restore the background.
            if (type >= DrawingElementType.Normal)
            {
                foreach (var drawingElements in _drawingNormalElementLists)
                {
                    foreach (var drawingElement in drawingElements)
                    {
                        if (drawingElement.MappingElement != ExcludedNormalElement)
                        {
                            drawingElement.Restore();
                        }
                    }
                }
            }

            if (type >= DrawingElementType.Background)
            {
                _backgroundElement?.Restore();
            }

            // Normal items are drawn last to first, mirroring the first-to-last restore above, so
            // on a shared cell the first item in a list ends on top and is undone first.
            return new Disposer(() =>
            {
                if (type >= DrawingElementType.Background)
                {
                  DrawBackground(_backgroundElement);
                }
                if (type >= DrawingElementType.Normal)
                {
                    foreach (var drawingElements in _drawingNormalElementLists)
                    {
                        for (var i = drawingElements.Count - 1; i >= 0; i--)
                        {
                            var drawingElement = drawingElements[i];
                            if (drawingElement.MappingElement != ExcludedNormalElement)
                            {
                                DrawElement(drawingElement);
                            }
                        }
                    }
                }
                for (var i = maxIndex; i >= 0; i--)
                {
                    DrawElement(_specialElements[i]);
                }

                _drawingElementType = DrawingElementType.None;
                // Refreshes once, after every layer has been written, so the grid repaints a
                // single time per Begin.
                Desktop.Refresh();
            });
        }

        /// <summary>
        /// 指定した描画要素を、Excel上で描画する要素にする。
        /// </summary>
        /// <remarks>
        /// 描画時に関しては、次の様になる。
        /// ・グループ選択枠、行選択枠、リサイズ枠などはすべての1つ要素が対象となる。
        /// ・グループ強調表示の場合は、例えば2つのグループの子孫に対しそれぞれを強調表示する場合、多数の要素が対象となる。
        /// </remarks>
        public void SetSpecialElement(IMappingElement element, DrawingElementType elementType)
        {
            // The enum value is the slot index, and values past the last slot throw. The slot is
            // emptied before the other checks, so a null element or an unknown sheet simply clears
            // it; the previous element is not restored here.
            var index = (int)elementType;
            if (index >= _specialElements.Length)
            {
                throw new ArgumentException("不正な elementType: " + elementType);
            }

            _specialElements[index] = null;
            if (element == null)
            {
                return;
            }

            var sheet = GetSheet(element.ElementRect.SheetIndex);
            if (sheet == null)
            {
                return;
            }

            var drawingElement = new DrawingElement(sheet, element);
            SetColor(drawingElement, elementType, element.ElementType);

            _specialElements[index] = drawingElement;
        }

        /// <summary>
        /// Empties the lists but keeps one list per sheet. Items removed here are no longer
        /// restored by Begin, so call this between Begin and disposing its result, after Begin has
        /// already reverted their cells.
        /// </summary>
        public void ClearAllNormalElements()
        {
            foreach (var drawingElements in _drawingNormalElementLists)
            {
                drawingElements.Clear();
            }
        }

        public void AddNormalItem(MappingItem item)
        {
            // GetSheet's bound check also guarantees that item.SheetIndex is a valid index into
            // the per-sheet lists; items for unknown sheets are dropped.
            var sheet = GetSheet(item.SheetIndex);
            if (sheet == null)
            {
                return;
            }

            var drawingElement = new DrawingElement(sheet, item);
            SetColor(drawingElement, DrawingElementType.Normal, item.ElementType);
            _drawingNormalElementLists[item.SheetIndex].Add(drawingElement);
        }

        public void ClearBackground()
        {
            _backgroundElement = null;
        }

        public void SetBackground(int sheetIndex, Rectangle backgroundRect, Rectangle exclusionRect)
        {
            var sheet = GetSheet(sheetIndex);
            if (sheet == null)
            {
                return;
            }

            // The BackgroundElement only carries the two rectangles. It is colored as an Item so
            // the white group fill in SetColor does not apply.
            var mappingElement = new BackgroundElement
                {
                    BackgroundRect = backgroundRect,
                    ExclusionRect = exclusionRect,
                };
            var drawingElement = new DrawingElement(sheet, mappingElement);
            SetColor(drawingElement, DrawingElementType.Background, MappingElementType.Item);

            _backgroundElement = drawingElement;
        }

        private void SetColor(DrawingElement drawingElement, DrawingElementType drawingElementType,
                              MappingElementType mappingElementType)
        {
            // Every element gets the same font color. The drawing type picks the fill and border
            // colors; Background also switches the fill pattern and leaves BorderColor unset.
            // Group elements then get a white fill whatever the type, and unlisted types throw.
            drawingElement.FontColor = FontColor;

            switch (drawingElementType)
            {
                case DrawingElementType.Active:
                    drawingElement.BackColor = ActiveBackColor;
                    drawingElement.BorderColor = ActiveBorderColor;
                    break;
                case DrawingElementType.Hover:
                    drawingElement.BackColor = HoverBackColor;
                    drawingElement.BorderColor = HoverBorderColor;
                    break;
                case DrawingElementType.Normal:
                    drawingElement.BackColor = NormalBackColor;
                    drawingElement.BorderColor = NormalBorderColor;
                    break;
                case DrawingElementType.None:
                    break;
                case DrawingElementType.Background:
                {
                    drawingElement.BackColor = BackgroundColor;
                    drawingElement.BackgroundType = BackgroundType;
                    break;
                }
                default:
                    throw new ArgumentOutOfRangeException(nameof(drawingElementType), drawingElementType, null);
            }

            if (mappingElementType == MappingElementType.Group)
            {
                drawingElement.BackColor = GroupBackColor;
            }
        }

        private static void DrawElement(DrawingElement drawingElement)
        {
            // Null is accepted because special slots may be empty. The background element is never
            // passed here, since its ElementType throws; Begin draws it through DrawBackground.
            if (drawingElement == null)
            {
                return;
            }

            var mappingElement = drawingElement.MappingElement;
            switch (mappingElement.ElementType)
            {
                case MappingElementType.Group:
                    var group = (MappingGroup)mappingElement;
                    DrawGroup(drawingElement, group);
                    break;
                case MappingElementType.Item:
                    var item = (MappingItem)mappingElement;
                    DrawItem(drawingElement, item);
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        private static void DrawGroup(DrawingElement drawingElement, MappingGroup group)
        {
            // Writes the group name and fill in the body cell, then frames ElementRect. The bottom
            // edge is dash-dot-dot for InsertRows with vertical repetition, and the right edge is
            // dash-dot-dot for InsertRows with horizontal repetition.
            using (drawingElement.BeginDraw())
            {
                var c = group.GetBodyColumn();
                var r = group.GetBodyRow();
                drawingElement.PutString(c, r, group.Name);
                drawingElement.SetBackground(c, r);

                var elementRect = group.ElementRect;

                // 四角の上枠
                drawingElement.SetHorizontalBorder(elementRect.Column, elementRect.Row, elementRect.Width, BorderLineType.Medium);
                // 四角の下枠
                var bottomBorderLineType = group.RepetitionMethod == RepetitionMethod.InsertRows
                                               && group.RepeatOrientation == RepeatOrientation.Vertical
                                               ? BorderLineType.MediumDashDotDot : BorderLineType.Medium;
                // The bottom edge is the top border of the row just below the rectangle, and the
                // right edge is the left border of the column just after it; e.g. row 2 with
                // height 3 puts the bottom line on row 5.
                drawingElement.SetHorizontalBorder(elementRect.Column, elementRect.Row + elementRect.Height,
                                                   elementRect.Width, bottomBorderLineType);
                // 四角の左枠
                drawingElement.SetVerticalBorder(elementRect.Column, elementRect.Row, elementRect.Height, BorderLineType.Medium);
                // 四角の右枠
                var rightBorderLineType = group.RepetitionMethod == RepetitionMethod.InsertRows
                                              && group.RepeatOrientation == RepeatOrientation.Horizontal
                                              ? BorderLineType.MediumDashDotDot : BorderLineType.Medium;
                drawingElement.SetVerticalBorder(elementRect.Column + elementRect.Width, elementRect.Row, elementRect.Height, rightBorderLineType);

                // A missing RepetitionSize counts as zero margins. A positive begin margin gets a
                // thin line that many cells in from the start edge.
                var marginBegin = group.RepetitionSize?.MarginBegin ?? 0;
                if (marginBegin > 0)
                {
                    // 前のマージン
                    switch (group.RepeatOrientation)
                    {
                        case RepeatOrientation.Horizontal:
                            drawingElement.SetVerticalBorder(elementRect.Column + marginBegin, elementRect.Row, elementRect.Height, BorderLineType.Thin);
                            break;
                        case RepeatOrientation.Vertical:
                            drawingElement.SetHorizontalBorder(elementRect.Column, elementRect.Row + marginBegin, elementRect.Width, BorderLineType.Thin);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }

                // The end-margin line sits marginEnd cells before the far edge; e.g. width 10 with
                // marginEnd 2 puts it on the left border of column Column + 8.
                var marginEnd = group.RepetitionSize?.MarginEnd ?? 0;
                if (marginEnd > 0)
                {
                    // 後のマージン
                    switch (group.RepeatOrientation)
                    {
                        case RepeatOrientation.Horizontal:
                            drawingElement.SetVerticalBorder(elementRect.Column + elementRect.Width - marginEnd, elementRect.Row, elementRect.Height, BorderLineType.Thin);
                            break;
                        case RepeatOrientation.Vertical:
                            drawingElement.SetHorizontalBorder(elementRect.Column, elementRect.Row + elementRect.Height - marginEnd, elementRect.Width, BorderLineType.Thin);
                            break;
                        default:
                            throw new ArgumentOutOfRangeException();
                    }
                }

                // For LayoutFixed, the span minus both margins is split into RepetitionMax parts
                // by integer division, with a dashed divider and a "(n)" label after each part but
                // the first. Dividers are counted from the body cell c or r, not from ElementRect.
                // Example: width 10, margins 1 and 1, max 4 gives 2 columns per part, with
                // dividers at c + 2, c + 4 and c + 6 labelled (2) to (4). A null RepetitionMax
                // makes i < max false, so neither the loop nor max.Value runs.
                if (group.RepetitionMethod == RepetitionMethod.LayoutFixed)
                {
                    var max = group.RepetitionMax;
                    var mabSum = marginBegin + marginEnd;
                    var paddingBegin = group.RepetitionSize?.PaddingBegin ?? 0;
                    for (var i = 1; i < max; ++i)
                    {
                        int dc, dr;
                        switch (group.RepeatOrientation)
                        {
                            case RepeatOrientation.Horizontal:
                            {
                                var columnCount = (elementRect.Width - mabSum) / max.Value;
                                drawingElement.SetVerticalBorder(dc = c + columnCount * i, dr = elementRect.Row, elementRect.Height,
                                                                 BorderLineType.Dashed);
                                // The label sits paddingBegin cells past the divider along the
                                // repeat direction, on the rectangle's first row or column.
                                dc += paddingBegin;
                                break;
                            }
                            case RepeatOrientation.Vertical:
                            {
                                var rowCount = (elementRect.Height - mabSum) / max.Value;
                                drawingElement.SetHorizontalBorder(dc = elementRect.Column, dr = r + rowCount * i, elementRect.Width,
                                                                   BorderLineType.Dashed);
                                dr += paddingBegin;
                                break;
                            }
                            default:
                                throw new ArgumentOutOfRangeException();
                        }

                        drawingElement.PutString(dc, dr, $"({i + 1})");
                    }
                }
            }
        }

        private static void DrawItem(DrawingElement drawingElement, MappingItem item)
        {
            // Writes the item name in its own cell and numbered labels for extra repeated values,
            // fills only the rectangle's top-left cell, and draws a border grid over the whole
            // rectangle.
            using (drawingElement.BeginDraw())
            {
                drawingElement.PutString(item.Column, item.Row, item.Name);

                var multiValueInfo = item.ValueInfo?.MultiValueInfo;
                if (multiValueInfo != null)
                {
                    var c = item.Column;
                    var r = item.Row;
                    // Labels (2) to (CountMax) are placed RepeatDistance apart, starting from the
                    // item cell; e.g. CountMax 3, distance 2, horizontal from column 5 gives (2)
                    // at column 7 and (3) at column 9. A CountMax of 1 or less adds none.
                    for (var i = 1; i < multiValueInfo.CountMax; ++i)
                    {
                        switch (multiValueInfo.RepeatOrientation)
                        {
                            case RepeatOrientation.Horizontal:
                                c += multiValueInfo.RepeatDistance;
                                break;
                            case RepeatOrientation.Vertical:
                                r += multiValueInfo.RepeatDistance;
                                break;
                            default:
                                throw new ArgumentOutOfRangeException();
                        }

                        drawingElement.PutString(c, r, $"({i + 1})");
                    }
                }

                var elementRect = item.ElementRect;
                drawingElement.SetBackground(elementRect.Column, elementRect.Row);
                // Each cell sets all four of its edges, with right and bottom set through the
                // neighbour's left and top borders. Outer edges are thin and inner ones dashed;
                // inner edges are set twice with the same type, e.g. for width 2: column 0 left is
                // thin, column 1 left is dashed twice, column 2 left is thin.
                for (var ic = 0; ic < elementRect.Width; ++ic)
                {
                    var c = elementRect.Column + ic;
                    for (var ir = 0; ir < elementRect.Height; ++ir)
                    {
                        var r = elementRect.Row + ir;
                        drawingElement.SetLeftBorder(c, r, ic == 0 ? BorderLineType.Thin : BorderLineType.Dashed);
                        drawingElement.SetLeftBorder(c + 1, r, ic == elementRect.Width - 1 ? BorderLineType.Thin : BorderLineType.Dashed);
                        drawingElement.SetTopBorder(c, r, ir == 0 ? BorderLineType.Thin : BorderLineType.Dashed);
                        drawingElement.SetTopBorder(c, r + 1, ir == elementRect.Height - 1 ? BorderLineType.Thin : BorderLineType.Dashed);
                    }
                }
            }
        }

        private static void DrawBackground(DrawingElement drawingElement)
        {
            // Returns without drawing when no background is set.
            if (!(drawingElement?.MappingElement is BackgroundElement backgroundElement))
            {
                return;
            }

            using (drawingElement.BeginDraw())
            {
                var background = backgroundElement.BackgroundRect;
                var exclusion = backgroundElement.ExclusionRect;
                // Fills every cell of BackgroundRect, read as X = column and Y = row, except those
                // inside ExclusionRect. Rectangle.Contains excludes the right and bottom edges,
                // and an empty exclusion rectangle contains no cell, so in that case every cell is
                // filled.
                for (var r = 0; r < background.Height; r++)
                {
                    var mr = background.Y + r;
                    for (var c = 0; c < background.Width; c++)
                    {
                        var mc = background.X + c;
                        if (!exclusion.Contains(mc, mr))
                        {
                            drawingElement.SetBackground(mc, mr);
                        }
                    }
                }
            }
        }

        private Worksheet GetSheet(int sheetIndex)
        {
            // Valid indices are those below the sheet count seen by Initialize, not the current
            // worksheet count.
            if (sheetIndex < 0 || sheetIndex >= _drawingNormalElementLists.Length)
            {
                return null;
            }
            return Desktop.Worksheets[sheetIndex];
        }

        /// <summary>
        /// Carries only the two rectangles. Every IMappingElement member throws
        /// InvalidOperationException naming itself through CallerMemberName; e.g. reading
        /// ElementType reports BackgroundElement.ElementType. It must therefore stay out of the
        /// special slots and normal lists, where ElementType and ElementRect are read.
        /// </summary>
        private class BackgroundElement : IMappingElement
        {
            public MappingElementType ElementType => Error<MappingElementType>();
            public string PartKey => Error<string>();
            public string Name => Error<string>();
            public ElementRect ElementRect => Error<ElementRect>();
            public Rectangle BackgroundRect { get; set; } = Rectangle.Empty;
            public Rectangle ExclusionRect { get; set; } = Rectangle.Empty;

            public MappingElementContent GetContent() => Error<MappingElementContent>();

            public void Measure() => Error<object>();

            private static T Error<T>([CallerMemberName] string method = null)
            {
                throw new InvalidOperationException("不正呼び出し：BackgroundElement." + method);
            }
        }
    }
}
