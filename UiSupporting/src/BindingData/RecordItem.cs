/*
 * Holds the record ids chosen from one table and renders them as delimited caption text. Listeners
 * are told to re-read that text when the ids change or when the table's age passes a value the
 * caller holds.
 */
using DataStructure;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;

namespace UiSupporting.BindingData
{
  public class RecordItem : INotifyPropertyChanged
  {
    private readonly ITable _table;
    private RecordId[] _recordIds = RecordId.EmptyArray;

    public event PropertyChangedEventHandler PropertyChanged;

    public RecordItem(ITable table)
    {
      _table = table;
      MultiValueDelimiter = ", ";
    }

    private IDatabase Db => _table.Db;

    public string MultiValueDelimiter { get; set; }

    public RecordId[] RecordIds
    {
      get
      {
        return _recordIds;
      }
      set
      {
        _recordIds = value;
        OnPropertyChanged(nameof(DisplayText));
      }
    }

    public string DisplayText
    {
      get
      {
        // Captions are looked up under the database access lock for at most 30 ids. So 35 ids give
        // 30 captions plus "...", and the blank marker is added only when 30 or fewer ids include
        // an empty one.
        using (Db.BeginAccessLock()) {
          var list = _table.GetCaptionNames(_recordIds.Take(30)).ToList();
          if (_recordIds.Length > 30)
            list.Add("...");
          else if (_recordIds.Any(id => id.IsEmpty))
            list.Add("(空白)");
          return string.Join(MultiValueDelimiter, list);
        }
      }
    }

    public ITable Table => _table;

    public void UpdateUi(long lastAge)
    {
      // Raises the change only when the table has aged past the caller's last seen age; an equal
      // or newer lastAge leaves bindings alone.
      if (lastAge < _table.Age)
        OnPropertyChanged(nameof(DisplayText));
    }

    protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
    {
      PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    public DataObject GetDataObject(TableId tableId)
    {
      return UiUtilities.CopyAndPaste.GetRecordIdsDataObject(tableId, RecordIds, DisplayText);
    }
  }
}
