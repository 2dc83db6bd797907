/*
 * Remembers grid column widths in two levels of dictionaries. DataGridFieldWidthSetContent maps a
 * table id value to a DataGridFieldWidthContent, and that maps a field id value to a width stored
 * as a double. A stored NaN means auto-size. GetFieldWidth turns NaN into FieldLength.Auto, turns
 * a non-negative number into a fixed length, and turns a negative number into null so that the
 * caller falls back to another source. The outer set creates a table's inner dictionary on its
 * first SetWidth. Both types compare by content key by key and hash by the sum of their keys.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataStructure;
using Infragistics.Windows.DataPresenter;

namespace UiSupporting.DataGrid;

/// <summary>
/// フィールド幅設定情報。
/// </summary>
public class DataGridFieldWidthSetContent : Dictionary<int, DataGridFieldWidthContent>, IEquatable<DataGridFieldWidthSetContent>
{
    /// <summary>
    /// 情報を保持しているかを取得する。
    /// </summary>
    public bool HasContent() => this.Any(c => 0 < c.Value.Count);
    /// <summary>
    /// フィールド別サイズ情報を取得する。
    /// </summary>
    /// <param name="tableId">テーブルID。</param>
    /// <param name="fieldId">フィールドID。</param>
    /// <param name="width">ラベルの幅情報。</param>
    /// <returns>サイズ情報が存在する場合にtrue。無い場合にはfalse。</returns>
    public bool TryGetWidth(TableId tableId, FieldId fieldId, out double width)
    {
        // Lookup uses the table id's integer value; an unknown table reports false.
        if (TryGetValue(tableId.Value, out var t))
        {
            return t.TryGetWidth(fieldId, out width);
        }
        // default here is 0.0, so callers must test the return value and not the width.
        width = default;
        return false;
    }
    /// <summary>
    /// 情報をセットする。
    /// </summary>
    /// <param name="content">情報。</param>
    public void SetContent(DataGridFieldWidthSetContent? content)
    {
        // Clearing first makes this a replacement, not a merge; null leaves the set empty.
        Clear();
        if (content == null)
        {
            return;
        }
        foreach (var c in content)
        {
            // Inner dictionaries are stored by reference, so later edits through either set change
            // the same DataGridFieldWidthContent.
            this[c.Key] = c.Value;
        }
    }
    /// <summary>
    /// 指定したフィールドの幅情報を消去する。
    /// </summary>
    /// <param name="tableId">テーブルID。</param>
    /// <param name="fieldId">フィールドID。</param>
    public void ClearWidth(TableId tableId, FieldId fieldId)
    {
        // An unknown table is ignored, and clearing never creates an empty inner dictionary.
        if (TryGetValue(tableId.Value, out var t))
        {
            t.ClearWidth(fieldId);
        }
    }
    /// <summary>
    /// 指定したフィールドの幅情報をオートサイズに設定する。
    /// </summary>
    /// <param name="tableId">テーブルID。</param>
    /// <param name="fieldId">フィールドID。</param>
    public void SetAutoWidth(TableId tableId, FieldId fieldId)
    {
        // NaN is the stored auto-size marker; GetFieldWidth maps it back to FieldLength.Auto.
        SetWidth(tableId, fieldId, double.NaN);
    }
    /// <summary>
    /// 指定したフィールドの幅情報を設定する。
    /// </summary>
    /// <param name="tableId">テーブルID。</param>
    /// <param name="fieldId">フィールドID。</param>
    /// <param name="width">幅。</param>
    public void SetWidth(TableId tableId, FieldId fieldId, double width)
    {
        if (!TryGetValue(tableId.Value, out var t))
        {
            // Creates the table's dictionary on first write, e.g. SetWidth for table 3 on an empty
            // set adds key 3 holding one field entry.
            this[tableId.Value] = t = new DataGridFieldWidthContent();
        }
        t.SetWidth(fieldId, width);
    }
    public bool Equals(DataGridFieldWidthSetContent? other)
    {
        if (other == null)
        {
            return false;
        }
        // Equal counts, plus every key here being found in other, mean both sets hold exactly the
        // same keys.
        if (Count != other.Count)
        {
            return false;
        }
        foreach (var c in this)
        {
            if (!other.TryGetValue(c.Key, out var t))
            {
                return false;
            }
            // Delegates to DataGridFieldWidthContent.Equals, so two tables match only when all of
            // their field widths match.
            if (!c.Value.Equals(t))
            {
                return false;
            }
        }
        return true;
    }
    public override bool Equals(object? obj)
    {
        return obj is DataGridFieldWidthSetContent c && Equals(c);
    }
    public override int GetHashCode()
    {
        // Sums the table keys, e.g. tables 1 and 2 give 3; sets that are equal have the same keys
        // and so the same hash.
        return Keys.Sum();
    }
}

/// <summary>
/// フィールド幅設定情報。
/// </summary>
public class DataGridFieldWidthContent : Dictionary<int, double>, IEquatable<DataGridFieldWidthContent>
{
    /// <summary>
    /// <see cref="TableDataGridLayoutContent"/>からオブジェクトを生成する。
    /// </summary>
    /// <param name="content">設定情報。</param>
    /// <returns>生成した <see cref="DataGridFieldWidthContent"/>。</returns>
    public static DataGridFieldWidthContent Create(TableDataGridLayoutContent content)
    {
        var width = new DataGridFieldWidthContent();
        // A null content or a null FieldLengthDic gives an empty result; the pattern both checks
        // for null and binds dic.
        if (content?.FieldLengthDic is { } dic)
        {
            foreach (var d in dic)
            {
                // Entries are copied one by one, so the result does not share its dictionary with
                // the layout content.
                width[d.Key] = d.Value;
            }
        }
        return width;
    }
    /// <summary>
    /// 情報をセットする。
    /// </summary>
    /// <param name="content">情報。</param>
    public void SetContent(DataGridFieldWidthContent? content)
    {
        Clear();
        if (content == null)
        {
            return;
        }
        foreach (var c in content)
        {
            this[c.Key] = c.Value;
        }
    }
    /// <summary>
    /// フィールド別サイズ情報を取得する。
    /// </summary>
    /// <param name="fieldId">フィールドID。</param>
    /// <param name="width">ラベルの幅情報。</param>
    /// <returns>サイズ情報が存在する場合にtrue。無い場合にはfalse。</returns>
    public bool TryGetWidth(FieldId fieldId, out double width)
    {
        // Keyed by the field id's integer value, the same key SetWidth(FieldId) writes.
        return TryGetValue(fieldId.Value, out width);
    }
    /// <summary>
    /// <see cref="FieldLength"/>として取得する。
    /// </summary>
    /// <param name="field">項目。</param>
    /// <returns>項目幅。</returns>
    public FieldLength? GetFieldWidth(IField field)
    {
        if (TryGetValue(field.Id.Value, out var width))
        {
            // NaN never equals itself under ==, so IsNaN is needed to find the auto marker.
            if (double.IsNaN(width))
            {
                return FieldLength.Auto;
            }
            // Zero is accepted as a fixed width; negative values fall through to null.
            if (0 <= width)
            {
                return new FieldLength(width);
            }
        }
        // Null means there is no usable entry, so GetFieldWidth in the controller moves on to the
        // manager or the default width.
        return null;
    }
    /// <summary>
    /// 指定したフィールドの幅情報を消去する。
    /// </summary>
    /// <param name="fieldId">フィールドID。</param>
    public void ClearWidth(FieldId fieldId)
    {
        // Removing an absent key just returns false, so clearing a field that was never set does
        // nothing.
        Remove(fieldId.Value);
    }
    /// <summary>
    /// 指定したフィールドの幅情報をオートサイズに設定する。
    /// </summary>
    /// <param name="field">項目。</param>
    public void SetAutoWidth(IField field)
    {
        SetWidth(field, double.NaN);
    }
    /// <summary>
    /// 指定したフィールドの幅情報を設定する。
    /// </summary>
    /// <param name="field">項目。</param>
    /// <param name="width">幅。</param>
    public void SetWidth(IField field, double width)
    {
        SetWidth(field.Id, width);
    }
    /// <summary>
    /// 指定したフィールドの幅情報を設定する。
    /// </summary>
    /// <param name="fieldId">フィールドID。</param>
    /// <param name="width">幅。</param>
    public void SetWidth(FieldId fieldId, double width)
    {
        // The indexer overwrites any earlier width for the same field.
        this[fieldId.Value] = width;
    }
    public bool Equals(DataGridFieldWidthContent? other)
    {
        if (other == null)
        {
            return false;
        }
        if (Count != other.Count)
        {
            return false;
        }
        foreach (var c in this)
        {
            if (!other.TryGetValue(c.Key, out var t))
            {
                return false;
            }
            // double.Equals treats NaN as equal to NaN, unlike ==, so two auto-size entries
            // compare as equal.
            if (!c.Value.Equals(t))
            {
                return false;
            }
        }
        return true;
    }
    public override bool Equals(object? obj)
    {
        return obj is DataGridFieldWidthContent c && Equals(c);
    }
    public override int GetHashCode()
    {
        // Same key-sum hash as the outer set; equal contents always hash alike.
        return Keys.Sum();
    }
}
