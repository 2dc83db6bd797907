/*
 * Builds cell value formats for fields and repairs a format so that it fits a data type. The
 * factory methods return new number formats, either the default one, one from explicit options, or
 * the yen preset. Copy moves the three settings from any ICellValueFormat onto a new
 * CellValueFormat. Correct uses the supported-format list for the actual data type and returns a
 * copy whose CustomNumberFormat is set exactly when DataFormat is CustomNumber.
 */
using System.Linq;
using System.Collections.Generic;


namespace DataStructure
{
    /// <summary>
    /// ICellValueFormat の実装クラスです。
    /// </summary>
    public class CellValueFormat : ICellValueFormat
    {
        /// <summary>
        /// 値のデータ形式を取得もしくは設定します。
        /// </summary>
        public DataFormat DataFormat { get; set; }

        /// <summary>
        /// カスタム数値書式を取得もしくは設定します。
        /// DataFormat が CustomNumber の場合に使用します。
        /// </summary>
        public CustomNumberFormat CustomNumberFormat { get; set; }

        /// <summary>
        /// 自動番号であるか否かを取得もしくは設定します。
        /// </summary>
        public bool IsAutoNumber { get; set; }

        /// <summary>
        /// 標準数値書式を取得します。
        /// </summary>
        /// <returns>標準セル値書式。</returns>
        public static CellValueFormat GetDefaultNumberFormat()
        {
            // Uses a CustomNumberFormat built with no arguments, and IsAutoNumber keeps its
            // default of false.
            return new CellValueFormat
            {
                DataFormat = DataFormat.CustomNumber,
                CustomNumberFormat = new CustomNumberFormat(),
            };
        }
        
        /// <summary>
        /// The arguments go unchanged to the CustomNumberFormat constructor, in the same order.
        /// </summary>
        public static CellValueFormat GetCustomNumberFormat( int floatingPointNumber,
            string prefixSymbol,
            bool commaDelimiter,
            bool exponentNotation,
            bool percentageDisplay )
        {
            return new CellValueFormat
            {
                DataFormat = DataFormat.CustomNumber,
                CustomNumberFormat = new CustomNumberFormat( floatingPointNumber, prefixSymbol,
                    commaDelimiter, exponentNotation, percentageDisplay ),
            };
        }

        public static CellValueFormat GetYenFormat()
        {
            return new CellValueFormat
            {
                DataFormat = DataFormat.CustomNumber,
                CustomNumberFormat = CustomNumberFormat.GetYenFormat()
            };
        }
        
        /// <summary>
        /// The three properties are assigned to a new object, so later changes to the returned
        /// object's properties do not affect the argument.
        /// </summary>
        public static CellValueFormat Copy( ICellValueFormat cellValueFormat )
        {
            return new CellValueFormat
            {
                DataFormat = cellValueFormat.DataFormat,
                CustomNumberFormat = cellValueFormat.CustomNumberFormat,
                IsAutoNumber = cellValueFormat.IsAutoNumber,
            };
        }
        
        /// <summary>
        /// Always returns a new instance, even when the input already fits, so callers can change
        /// the result without touching the field's own format.
        /// </summary>
        public static CellValueFormat Correct( ICellValueFormat cellValueFormat, DataType actualDataType )
        {
            IList<DataFormat> formatList = DataTypeDefines.GetSupportFormats( actualDataType );
            // A null format or one the data type does not support is replaced by the first
            // supported format. If the list is empty, FirstOrDefault gives the default DataFormat
            // value.
            if( cellValueFormat == null ||
                !formatList.Contains( cellValueFormat.DataFormat ) )
            {
                cellValueFormat = new CellValueFormat
                {
                    DataFormat = formatList.FirstOrDefault(),
                    CustomNumberFormat = null,
                };
            }

            // The copy is made before the repairs so that the incoming object is never changed.
            var copy = Copy( cellValueFormat );

            // カスタム数値書式に関する修正処理。
            if( copy.DataFormat == DataFormat.CustomNumber && copy.CustomNumberFormat == null )
            {
                copy.CustomNumberFormat = new CustomNumberFormat();
            }
            else if( copy.DataFormat != DataFormat.CustomNumber && copy.CustomNumberFormat != null )
            {
                copy.CustomNumberFormat = null;
            }

            return copy;
        }
        
    }
}
