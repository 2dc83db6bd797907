/*
 * Serializable mirror of CustomNumberFormat holding its five formatting settings: digits after the
 * decimal point, prefix symbol, comma grouping, exponent notation and percentage display.
 * GetInstance copies a CustomNumberFormat into this content, and GetCustomNumberFormat builds a
 * new CustomNumberFormat from the stored values.
 */
namespace DataStructure.Serialization
{
    /// <summary>
    /// 数値型におけるfield.Content.CustomNumberFormat用 コンテンツ。
    /// </summary>
    public class CustomNumberFormatContent
    {
        /// <summary>
        /// 小数点以下の桁数
        /// </summary>
        public int FloatingPointNumber { get; set; }

        /// <summary>
        /// 接頭記号
        /// </summary>
        public string PrefixSymbol { get; set; }

        /// <summary>
        /// 3桁ごとのコンマ区切り表示
        /// </summary>
        public bool CommaDelimiter { get; set; }

        /// <summary>
        /// 指数表記
        /// </summary>
        public bool ExponentNotation { get; set; }

        /// <summary>
        /// パーセント表示
        /// </summary>
        public bool PercentageDisplay { get; set; }

        public static CustomNumberFormatContent GetInstance(CustomNumberFormat customNumberFormat)
        {
            // A null format maps to null content, so the absence of a custom format survives
            // serialization.
            if (customNumberFormat == null) return null;

            return new CustomNumberFormatContent()
            {
                FloatingPointNumber = customNumberFormat.FloatingPointNumber,
                PrefixSymbol = customNumberFormat.PrefixSymbol,
                CommaDelimiter = customNumberFormat.CommaDelimiter,
                ExponentNotation = customNumberFormat.ExponentNotation,
                PercentageDisplay = customNumberFormat.PercentageDisplay,
            };
        }
        public CustomNumberFormat GetCustomNumberFormat()
        {
            // Each call builds a new instance from the current property values, passing them in
            // the constructor's argument order.
            return new CustomNumberFormat(this.FloatingPointNumber, this.PrefixSymbol, this.CommaDelimiter, this.ExponentNotation, this.PercentageDisplay);
        }
    }
}
