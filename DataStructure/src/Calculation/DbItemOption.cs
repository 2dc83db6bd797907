/*
 * Parses the option suffix of a database item reference, a dot followed by letters, into flags.
 * Its only flag, N, turns off text formatting.
 */
using System;
using System.Collections.Generic;
using System.Linq;


namespace DataStructure.Calculation {
    /// <summary>
    /// DBアイテムのオプションを表します。
    /// </summary>
    public class DbItemOption {

        /// <summary>
        /// フォーマットしないフラグを表します。
        /// </summary>
        public const char NotFormatOption = 'N';

        /// <summary>
        /// フォーマットしないかどうかを取得します。
        /// </summary>
        public bool NotFormat {
            get;
            private set;
        }

        /// <summary>
        /// DBアイテムのオプションを構文解析します。
        /// </summary>
        /// <param name="text">DBアイテムのオプション</param>
        /// <returns>構文解析したDBアイテムのオプション</returns>
        public static DbItemOption Parse(string text) {
            // Text without a leading dot is a program error, not a syntax error.
            if (!text.StartsWith(".")) {
                throw CalculationHelper.ProgramError("オプションなのに . で始まっていない。");
            }
            List<char> errors = new List<char>();
            string uppperText = text.ToUpper();
            DbItemOption option = new DbItemOption();
            // Letters after the dot are compared upper-cased, so .n and .N both set NotFormat.
            // Unknown characters are collected once each, in their original case, and reported
            // together: .nxX fails naming x, X.
            for (int i = 1; i < text.Length; i++) {
                char currChar = uppperText[i];
                if (currChar == NotFormatOption) {
                    option.NotFormat = true;
                } else {
                    char originalChar = text[i];
                    if (!errors.Contains(originalChar)) {
                        errors.Add(originalChar);
                    }
                }
            }
            if (errors.Count > 0) {
                throw ParserHelper.SyntaxParseError("項目参照のオプションエラーです: " + string.Join(", ", errors), null);
            }
            return option;
        }
    }
}
