/*
 * Adapts a RecordItem's ids to a bindable value. Reads give null, the first id or the whole array,
 * depending on the multi-value flag. Writes normalize the input, store it on the item, clear any
 * error and raise both the binding and ValueChanged notifications.
 */
using DataStructure;
using System;
using System.Linq;

namespace UiSupporting.BindingData
{
  public class RecordIdValue : AbstractValue
  {
    private readonly RecordItem _recordItem;
    private readonly bool _isMultiValue;

    public event EventHandler ValueChanged;

    public object Item
    {
      get
      {
        return _recordItem;
      }
      set
      {
      }
    }

    public object Value
    {
      get
      {
        var ids = _recordItem.RecordIds;
        if (ids.Length == 0)
          return null;

        // In single-value mode only the first id is exposed, even when more are stored.
        if (!_isMultiValue)
          return ids[0];

        return ids;
      }
      set
      {
        _recordItem.RecordIds = GetNonEmptyRecordIds(value);
        string error = null;
        SetError(error);
        OnPropertyChanged();
        ValueChanged?.Invoke(this, EventArgs.Empty);
      }
    }

    public RecordIdValue(RecordItem recordItem, bool isMultiValue)
    {
      _recordItem = recordItem;
      _isMultiValue = isMultiValue;
    }

    public RecordId[] GetRecordIds() => _recordItem.RecordIds;

    /// <summary>
    /// Null, or any type other than RecordId or RecordId[], yields an empty array. A lone id is
    /// wrapped, and empty ids are dropped, so {a, empty, b} is stored as {a, b}.
    /// </summary>
    private static RecordId[] GetNonEmptyRecordIds(object value)
    {
      if (value == null)
        return RecordId.EmptyArray;

      var ids = value as RecordId[];
      if (ids == null && value is RecordId)
        ids = new[] { (RecordId)value };

      if (ids == null)
        return RecordId.EmptyArray;

      return ids
        .Where(id => !id.IsEmpty)
        .ToArray();
    }
  }
}
