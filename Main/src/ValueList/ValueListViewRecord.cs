/*
 * Wraps one IValueList as a grid row, exposing its name, data type name and values as read-only
 * strings that are recomputed on each read. Contents joins the non-null values with ", ", so the
 * values 1 and 2 show as "1, 2", and a null array shows as empty.
 */
using System.ComponentModel;
using System.Linq;
using DataStructure;
using CommonData;

namespace Main.ValueList;

public class ValueListViewRecord
{
    private readonly IValueList _valueList;

    internal ValueListId Id => _valueList.Id;
    internal IValueList ValueList => _valueList;

    public ValueListViewRecord(IValueList valueList) => _valueList = valueList;

    [DisplayName("　値リスト名　")]
    public string Name => _valueList.GetName();

    [DisplayName("　データ型　")]
    public string DataType => CommonData.NameAttribute.GetName(_valueList.Data.DataType);

    [DisplayName("　内容　")]
    public string Contents => GetValuesString(_valueList.Data.Values);

    private static string GetValuesString(System.Array values)
    {
        if (values == null) return "";
        var segments = values.Cast<object?>().Where(val => val != null).Select(val => val!.ToString()!);
        return string.Join(", ", segments);
    }
}
