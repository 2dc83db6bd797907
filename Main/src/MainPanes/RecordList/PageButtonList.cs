/*
 * Picks which page-number buttons fit into a given width for a paged record list and turns them
 * into ribbon buttons. The constructor always adds the current page, then alternately adds the
 * next and previous pages, measuring each with the injected text-width function plus a base width,
 * until the width runs out. RemoveItem lets the caller trim further from either end, but never the
 * current page. AddButtonsTo then creates the buttons in ascending page order and wires each click
 * to its zero-based page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Infragistics.Windows.Ribbon;
using UiSupporting.DataGrid;
using UtilitiesLib.Basic;

namespace Main.MainPanes.RecordList;

/// <summary>
/// Holds one button's zero-based page, its measured width and whether it is the current page. Its
/// static helpers supply the text and weight used both for measuring and in SetupButton, so the
/// measured and displayed widths match.
/// </summary>
internal class PageButtonInfo
{
    public int Page { get; }
    public double ButtonWidth { get; }
    public bool IsCurrent { get; }

    private static readonly Brush CurrentForegroundBrush = Brushes.DarkOrange;

    public PageButtonInfo(int page, double buttonWidth, bool isCurrent)
    {
        Page = page;
        ButtonWidth = buttonWidth;
        IsCurrent = isCurrent;
    }

    public static FontWeight GetFontWeight(bool isCurrent) =>
        isCurrent ? FontWeights.Black : FontWeights.Normal;

    public static string GetPageText(int page) => StringUtility.ToCommaString(page + 1);

    public void SetupButton(ButtonTool button)
    {
        button.Content = GetPageText(Page);
        button.FontWeight = GetFontWeight(IsCurrent);
        
        // The current page's button is disabled so it can't be clicked; the other buttons keep the
        // defaults of the newly created button.
        if (IsCurrent)
        {
            button.IsEnabled = false;
            button.Foreground = CurrentForegroundBrush;
        }
    }
}

internal class PageButtonList
{
    public enum RemoveMode
    {
        Auto,
        FromFirst,
        FromLast,
    }

    #region 変数・プロパティ
    private readonly double _buttonBaseWidth;
    private readonly Func<System.Windows.FontWeight, string, double> _getButtonTextWidthFunc;
    private double GetButtonTextWidth(System.Windows.FontWeight fontWeight, string text)
                         => this._getButtonTextWidthFunc(fontWeight, text);

    private PageButtonInfo _currentInfo;

    private readonly List<PageButtonInfo> _buttonInfoList = [];

    public PageButtonInfo FirstInfo => this._buttonInfoList.First();
    public PageButtonInfo LastInfo => this._buttonInfoList.Last();

    #endregion
    public PageButtonList(double restWidth, TablePage tablePage, double buttonBaseWidth,
        Func<System.Windows.FontWeight, string, double> getButtonTextWidthFunc)
    {
        this._buttonBaseWidth = buttonBaseWidth;
        this._getButtonTextWidthFunc = getButtonTextWidthFunc;
        var currentPage = tablePage.CurrentPage;
        // The current page is added even when it alone is wider than restWidth; a remainder of
        // exactly zero stops here.
        restWidth -= AddInfo(currentPage, true, true);
        if (restWidth <= 0) return;

        var maxPage = tablePage.GetMaxPage();
        // The loop runs for the larger side so both sides are covered. Example: with current 2 and
        // max 10, cnt1 is 8; i=0 adds 3 then 1, i=1 adds 4 then 0, and later passes add only pages
        // after.
        var cnt1 = Math.Max(currentPage, maxPage - currentPage);
        for (var i = 0; i < cnt1; i++)
        {
            var page1 = currentPage + i + 1;
            if (page1 <= maxPage)
            {
                restWidth -= AddInfo(page1, true);
                // The overshooting button is removed and the whole loop ends, so the other side
                // gets no more buttons either; a button that fits exactly is kept.
                if (restWidth < 0)
                {
                    this._buttonInfoList.RemoveAt(this._buttonInfoList.Count - 1);
                    break;
                }
            }

            var page2 = currentPage - i - 1;
            if (page2 >= 0)
            {
                restWidth -= AddInfo(page2, false);
                if (restWidth < 0)
                {
                    this._buttonInfoList.RemoveAt(0);
                    break;
                }
            }
        }
    }

    private double AddInfo(int page, bool isAdd, bool isCurrent = false)
    {
        var buttonWidth = GetButtonWidth(page, isCurrent);
        var info = new PageButtonInfo(page, buttonWidth, isCurrent);
        if (isCurrent) _currentInfo = info;
        // Later pages are appended and earlier ones inserted at the front, which keeps the list in
        // ascending page order.
        if (isAdd)
            this._buttonInfoList.Add(info);
        else
            this._buttonInfoList.Insert(0, info);
        return info.ButtonWidth;
    }

    public double GetButtonWidth(int page, bool isCurrent)
    {
        var fontWeight = PageButtonInfo.GetFontWeight(isCurrent);
        var text = PageButtonInfo.GetPageText(page);
        return this.GetButtonTextWidth(fontWeight, text) + this._buttonBaseWidth;
    }

    public double GetWholeWidth() => this._buttonInfoList.Sum(info => info.ButtonWidth);

    /// <summary>
    /// Returns the width freed, or 0 when the list is empty or the end to trim holds the current
    /// page, so callers can stop trimming.
    /// </summary>
    public double RemoveItem(RemoveMode mode)
    {
        if (this._buttonInfoList.Count == 0) return 0;
        
        switch (mode)
        {
            case RemoveMode.Auto:
            {
                // Auto trims the side with more pages around the current one, and ties trim the
                // first. Example: pages 3..9 with current 5 give diff1 2 and diff2 4, so 9 is
                // removed.
                var diff1 = this._currentInfo.Page - this._buttonInfoList.First().Page;
                var diff2 = this._buttonInfoList.Last().Page - this._currentInfo.Page;
                if (diff1 < diff2) goto case RemoveMode.FromLast;
                goto case RemoveMode.FromFirst;
            }
            case RemoveMode.FromFirst:
            {
                var info = this._buttonInfoList.First();
                if (info.IsCurrent) return 0;

                this._buttonInfoList.RemoveAt(0);
                return info.ButtonWidth;
            }
            case RemoveMode.FromLast:
            {
                var info = this._buttonInfoList.Last();
                if (info.IsCurrent) return 0;

                this._buttonInfoList.RemoveAt(this._buttonInfoList.Count - 1);
                return info.ButtonWidth;
            }
            default:
                throw new ArgumentOutOfRangeException(nameof(mode), mode, null);
        }
    }

    public void AddButtonsTo(
        System.Windows.Controls.UIElementCollection collection, Func<ButtonTool> createButtonToolFunc, Action<int> clickAction)
    {
        foreach (var info in this._buttonInfoList)
        {
            var button = createButtonToolFunc();
            info.SetupButton(button);
            // Each foreach iteration captures its own info, so every button reports its own page.
            button.Click += (_, _) => clickAction(info.Page);

            collection.Add(button);
        }
    }
}
