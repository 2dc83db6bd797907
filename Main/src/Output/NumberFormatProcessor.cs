/*
 * Builds a number format from many numeric strings: each is passed to Process in turn, and
 * GetCustomNumberFormat then reads the result. The fields collect what has been seen so far: the
 * prefix before the first digit, the comma, percent and exponent markers, the longest fraction
 * length, whether any fraction ended in zero, and how many fractions in a row shared one length. A
 * prefix that differs from the first one seen marks the whole series invalid.
 */
using System;
using DataStructure;
using UtilitiesLib.Basic;

namespace Main.Output {
    /// <summary>
    /// 文字列から、数値フォーマット(DataStructure.CustomNumberFormat)を求めるクラスです。
    /// </summary>
    internal class NumberFormatProcessor {
        /// <summary>
        /// Once this is set, Process returns false on every later call.
        /// </summary>
        private bool _invalidFormat;
        private int _floatingPointNumber;
        private bool _floatingPointLastZero;
        /// <summary>
        /// This is 0 before any fraction. It then counts consecutive fractions of the same length,
        /// and becomes -1 for good once the lengths differ.
        /// </summary>
        private int _floatingPointSameLenCount;
        private string _prefixSymbol;
        private bool _commaDelimiter;
        private bool _exponentNotation;
        private bool _percentageDisplay;

        /// <summary>
        /// 数値テキストからフォーマットを解釈し、登録します。
        /// プレフィクスでの符号反転、小数点以下で最後の桁が '0' の場合、固定小数点桁数の最大、
        /// カンマ区切り、指数表面、パーセント表示、上記種類混在の場合は、フォーマットなしと、簡易で影響範囲も少ない、
        /// プレフィクスとカンマ区切りと固定小数点桁数にだけ対応しました。
        /// 但し、プレフィクスは初回のみ登録します。
        /// 数値テキスト以外の文字は無視しますが、不正なフォーマットだった場合は、以後、全てを無視します。
        /// </summary>
        /// <param name="numberText">数値と判断されたテキスト。</param>
        /// <returns>指定されたテキストの解釈に成功した場合は、真。不正なフォーマットの場合は、偽。</returns>
        public bool Process(string numberText) {
            if (_invalidFormat) return false;
            // Null or blank text changes nothing and still counts as success.
            if (numberText == null) return true;

            var src = StringUtility.ToHankaku(numberText).Trim();
            if (src.Length == 0) return true;

            int i;
            // Text before the first digit is the prefix, e.g. "-" in "-12". Text without any digit
            // leaves i at its length, so nothing more is read.
            for (i = 0; i < src.Length; i++) {
                var c = src[i];
                if (c >= '0' && c <= '9') {
                    if (i > 0) {
                        var prefixSymbol = src.Substring(0, i);
                        if (_prefixSymbol == null)
                            _prefixSymbol = prefixSymbol;
                        else if (prefixSymbol != _prefixSymbol) {
                            _invalidFormat = true;
                            return false;
                        }
                    }
                    break;
                }
            }

            for (; i < src.Length; i++) {
                switch (src[i]) {
                case ',':
                    _commaDelimiter = true;
                    break;

                case '.':
                    var fpCount = 0;
                    while (++i < src.Length) {
                        if (src[i] >= '0' && src[i] <= '9')
                            fpCount++;
                        else
                            break;
                    }
                    // Steps back so that the loop's increment lands on the character after the
                    // fraction. src[i] is then the last fraction digit, or the '.' itself when no
                    // digit follows it.
                    i--;
                    if (!_floatingPointLastZero && src[i] == '0')
                        _floatingPointLastZero = true;
                    // fpCount is compared with the longest length seen before this value. For
                    // example, "1.25" then "3.75" give length 2 with count 2, and a later "3.5"
                    // sets the count to -1.
                    if (_floatingPointSameLenCount == 0)
                        _floatingPointSameLenCount = 1;
                    else if (_floatingPointSameLenCount > 0) {
                        if (fpCount == _floatingPointNumber)
                            _floatingPointSameLenCount++;
                        else
                            _floatingPointSameLenCount = -1;
                    }
                    _floatingPointNumber = Math.Max(_floatingPointNumber, fpCount);
                    break;

                case 'E':
                case 'e':
                    // An exponent needs a sign right after the letter; once one is found, the rest
                    // of the text is skipped.
                    if (i + 1 < src.Length) {
                        if (src[i + 1] == '+' || src[i + 1] == '-') {
                            _exponentNotation = true;
                            return true;
                        }
                    }
                    break;

                case '%':
                    _percentageDisplay = true;
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// 数値フォーマットを返します。登録されているフォーマットを返すか、登録されていない場合は、null。
        /// 引数を辞書に使いたかったので、get メソッドになりました。
        /// </summary>
        public CustomNumberFormat GetCustomNumberFormat() {
            // Returns null when only integers were seen, or when only fractions of mixed lengths
            // with no trailing zero and no other marker were seen. Ten or more fractions of one
            // length in a row, or any trailing zero, are enough to return a format.
            if (_floatingPointLastZero || _floatingPointSameLenCount >= 10 ||
                    _prefixSymbol != null || _commaDelimiter || _exponentNotation || _percentageDisplay) {
                return new CustomNumberFormat(_floatingPointNumber, _prefixSymbol,
                    _commaDelimiter, _exponentNotation, _percentageDisplay);
            }
            return null;
        }
    }
}
