/*
 * Keeps one shared NullableValueConverter for each identifier type, each built with that type's
 * Empty value, so UI bindings can point at one static converter instead of each making their own.
 */
using DataStructure;
using UtilitiesLib.Converters;


namespace UiSupporting.UiUtilities {
    public static class ConverterStore {
        public static readonly System.Windows.Data.IValueConverter TableIdConverter = new NullableValueConverter<TableId>(TableId.Empty);

        public static readonly System.Windows.Data.IValueConverter BandIdConverter = new NullableValueConverter<BandId>(BandId.Empty);

        public static readonly System.Windows.Data.IValueConverter FieldIdConverter = new NullableValueConverter<FieldId>(FieldId.Empty);

        public static readonly System.Windows.Data.IValueConverter RecordIdConverter = new NullableValueConverter<RecordId>(RecordId.Empty);
    }
}
