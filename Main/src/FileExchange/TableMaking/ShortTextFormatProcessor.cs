using System.Text.RegularExpressions;
using DataStructure;

namespace Main.FileExchange.TableMaking
{
    /// <summary>
    /// This guesses the short-text format of a column from its texts. Every text must look like a
    /// postal code (or every one like a telephone number) for that format; any other text, or a
    /// call to SetNoneFormat, settles the column on no format for good.
    /// </summary>
    internal class ShortTextFormatProcessor
    {
        private static readonly Regex ZipCodeRegex = new Regex(@"^\d{3}-?\d{4}$");
        private static readonly Regex TelRegex = new Regex(@"^0\d{1,4}-\d{1,4}-\d{3,4}$|^0\d{9,10}$");

        private DataFormat? _format;
        private bool _isNone;

        public void Process(string text)
        {
            if (_isNone || string.IsNullOrEmpty(text))
                return;

            var format = GetFormat(text.Trim());
            if (_format.HasValue && _format.Value != format)
            {
                SetNoneFormat();
                return;
            }

            _format = format;
            if (format == DataFormat.None)
                _isNone = true;
        }

        public void SetNoneFormat()
        {
            _isNone = true;
        }

        public DataFormat GetShortTextFormat()
        {
            return _isNone ? DataFormat.None : _format ?? DataFormat.None;
        }

        private static DataFormat GetFormat(string text)
        {
            if (ZipCodeRegex.IsMatch(text))
                return DataFormat.ZipCode;
            if (TelRegex.IsMatch(text))
                return DataFormat.Tel;
            return DataFormat.None;
        }
    }
}
