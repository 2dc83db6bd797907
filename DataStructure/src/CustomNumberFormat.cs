/*
 * Builds a number-to-text formatter from five display options and caches it as FormatFunc when the
 * object is constructed. GetFormatFunc turns the options into a .NET custom format string, then
 * wraps it in a lambda that adds the prefix and, if percentage is set, multiplies by 100 and
 * appends %. NaN values skip formatting and go through CellValueDefines.ConvertNan, so only the
 * auto-number NaN prints, as "*".
 */
using System;
using System.Linq;
using System.Text;
using DataStructure.Util;

namespace DataStructure
{
	public class CustomNumberFormat : IImmutable
	{
		public  int                 FloatingPointNumber { get; }
		public  string              PrefixSymbol        { get; }
		public  bool                CommaDelimiter      { get; }
		public  bool                ExponentNotation    { get; }
		public  bool                PercentageDisplay   { get; }
		internal Func<double, string> FormatFunc { get; private set; }

		/// <summary>
		/// Whole numbers with comma grouping and no prefix; PrefixSymbol stays null, which string
		/// concatenation and interpolation print as nothing.
		/// </summary>
		public CustomNumberFormat()
		{
			this.FloatingPointNumber = 0;
			this.CommaDelimiter      = true;

			this.Initialize();
		}
		
		public CustomNumberFormat(
			int    floatingPointNumber,
			string prefixSymbol,
			bool   commaDelimiter,
			bool   exponentNotation,
			bool   percentageDisplay
		)
		{
			this.FloatingPointNumber = floatingPointNumber;
			this.PrefixSymbol        = prefixSymbol;
			this.CommaDelimiter      = commaDelimiter;
			this.ExponentNotation    = exponentNotation;
			this.PercentageDisplay   = percentageDisplay;

			this.Initialize();
		}
		
		public static CustomNumberFormat GetYenFormat()
		{
			return new CustomNumberFormat(
				floatingPointNumber : 0,
				prefixSymbol : "\\",
				commaDelimiter : true,
				exponentNotation : false,
				percentageDisplay : false
			);
		}

		private void Initialize()
		{
			this.FormatFunc = this.GetFormatFunc();
		}
		
		private Func<double, string> GetFormatFunc()
		{
			var bld = new StringBuilder();

			// Grouping is dropped under exponent notation. Example: 2 decimals with commas gives
			// "#,##0.00", so 1234.5 prints "1,234.50".
			bld.Append((this.CommaDelimiter && !this.ExponentNotation) ? "#,##0" : "0");
			if (this.FloatingPointNumber > 0)
			{
				bld.Append("." + string.Join("", Enumerable.Repeat('0', this.FloatingPointNumber)));
			}

			if (this.ExponentNotation)
			{
				// Example: 0 decimals gives "0E+0", so 12345 prints "1E+4".
				bld.Append("E+0");
			}

			var fomat = bld.ToString();
			if (this.PercentageDisplay)
				return d =>
			       {
				       if (double.IsNaN(d))
				       {
						   return CellValueDefines.ConvertNan(d);
				       }
					   else
					   {
						   // Scales before formatting: 0.125 with 1 decimal and no prefix prints
						   // "12.5%".
						   return $"{this.PrefixSymbol}{(d * 100).ToString(fomat)}%";
					   }
			       };

			return d => double.IsNaN(d) ? CellValueDefines.ConvertNan(d) : this.PrefixSymbol + d.ToString(fomat);
		}
		
		public string GetFormattedString(double value)
		{
			return this.FormatFunc(value);
		}
		
		public string GetDescription()
		{
			// The first label always gives the decimal count; the others are added only for
			// options that are set.
			var texts = new[]
			{
				$"小数点以下{":"}{this.FloatingPointNumber}桁"
			}.ToList();

			if (!string.IsNullOrEmpty(this.PrefixSymbol))
			{
				texts.Add($"先頭記号:{this.PrefixSymbol}");
			}

			if (this.CommaDelimiter)
			{
				texts.Add("3桁コンマ区切り");
			}

			if (this.ExponentNotation)
			{
				texts.Add("指数表示");
			}

			if (this.PercentageDisplay)
			{
				texts.Add("パーセント表示");
			}
				
			return string.Join(", ", texts);
		}
	}
}
