/*
 * Guesses the encoding of a byte buffer by elimination, then by scoring. Control bytes mark the
 * data as binary and return null, unless a 0x00 byte followed by a byte up to 0x7F is found, which
 * returns Unicode. Data with no escape byte and no byte from 0x80 up is ASCII, and a recognised
 * escape sequence selects code page 50220. Otherwise three separate passes count bytes that form
 * Shift_JIS, EUC and UTF-8 sequences, the single highest count wins, and ties give null.
 */
using System.Text;

namespace UtilitiesLib.Basic
{
    /// <summary>
    /// テキストのエンコード判定機能を提供します。
    /// </summary>
    public static class TextUtility
    {
        /// <summary>
        /// テキストデータのバイト配列を解析して，文字コードを推定します。
        /// </summary>
        /// <param name="bytes">テキストデータのバイト配列。</param>
        /// <param name="bytesLength">配列の先頭から指定バイト数だけ解析する場合の配列要素数。</param>
        /// <returns>テキストデータと思われる文字コードの情報。見当たらない場合はnullを返します。</returns>
        public static Encoding GetCode(byte[] bytes, int bytesLength = -1)
        {
            // A negative bytesLength means the whole array; a value larger than the array length
            // makes indexing throw. An empty buffer passes both checks and is reported as ASCII.
            int target = bytesLength < 0 ? bytes.Length : bytesLength;
            byte b, c, d;
            bool isBinaryFile = false;
            bool isAscii;
            for (int i = 0; i < target; i++)
            {
                b = bytes[i];
                if (b <= 0x06 || b == 0x7F || b == 0xFF)
                {
                    // バイナリファイル判定
                    isBinaryFile = true;
                    // The loop keeps scanning after the first binary byte, so a 0x00 pair found
                    // later still returns Unicode even when earlier bytes were flagged as binary.
                    if (b == 0x00 && i < target - 1 && bytes[i + 1] <= 0x7F)
                    {
                        // UTF-16の「0x00 0x??(0x7f以下)」グループ
                        return Encoding.Unicode;
                    }
                }
            }
            if (isBinaryFile)
            {
                return null;
            }

            // ASCII判定
            isAscii = true;
            for (int i = 0; i < target; i++)
            {
                b = bytes[i];
                // 0x1B is excluded here so that escape-based data goes on to the escape-sequence
                // check instead of being reported as ASCII.
                if (b == 0x1B || 0x80 <= b)
                {
                    isAscii = false;
                    break;
                }
            }
            if (isAscii)
            {
                return Encoding.ASCII;
            }

            // ISO-2022-JP ・ ISO-2022-JP-1 判定
            for (int i = 0; i < target - 2; i++)
            {
                // An escape byte in the last two positions is never examined, and the longer
                // patterns are tested only when enough bytes follow it.
                b = bytes[i];
                c = bytes[i + 1];
                d = bytes[i + 2];
                if (b == 0x1B)
                {
                    // ISO-2022-JP
                    if (c == 0x24 && d == 0x40)
                    {
                        return Encoding.GetEncoding(50220);
                    }
                    if (c == 0x24 && d == 0x42)
                    {
                        return Encoding.GetEncoding(50220);
                    }
                    if (c == 0x28)
                    {
                        if (d == 0x42 || d == 0x4A)
                        {
                            return Encoding.GetEncoding(50220);
                        }
                    }
                    if (c == 0x28 && d == 0x49)
                    {
                        return Encoding.GetEncoding(50220);
                    }
                    // ISO-2022-JP-1
                    if (i < target - 3)
                    {
                        var e = bytes[i + 3];
                        if (c == 0x24 && d == 0x28 && e == 0x44)
                        {
                            return Encoding.GetEncoding(50220);
                        }
                        // ISO-2022-JP-1 ESC.F
                        if (i < target - 5)
                        {
                            var f = bytes[i + 4];
                            var g = bytes[i + 5];
                            if (c == 0x26 && d == 0x40 && e == 0x1b && f == 0x24 && g == 0x42)
                            {
                                return Encoding.GetEncoding(50220);
                            }
                        }
                    }
                }
            }

            // 文字コード判定
            int c932 = 0, c951 = 0, cUTF8 = 0;
            for (int i = 0; i < target - 1; i++)
            {
                b = bytes[i];
                c = bytes[i + 1];
                // The extra increment consumes a matched pair whole, so its trail byte cannot
                // start another pair. Each pass scores the same bytes independently of the others.
                if ((0x81 <= b && b <= 0x9F || 0xE0 <= b && b <= 0xFC) &&
                   (0x40 <= c && c <= 0x7E || 0x80 <= c && c <= 0xFC))
                {
                    // Shift_JIS
                    c932 += 2;
                    i++;
                }
            }
            for (int i = 0; i < target - 1; i++)
            {
                b = bytes[i];
                c = bytes[i + 1];
                if ((0xA1 <= b && b <= 0xFE && 0xA1 <= c && c <= 0xFE) ||
                    (b == 0x8E && 0xA1 <= c && c <= 0xDF))
                {
                    // 日本語EUC
                    c951 += 2;
                    i++;
                }
                else if (i < target - 2)
                {
                    var d2 = bytes[i + 2];
                    // The three-byte EUC form is tried only when the two-byte forms fail at this
                    // position.
                    if (b == 0x8F && (0xA1 <= c && c <= 0xFE) && (0xA1 <= d2 && d2 <= 0xFE))
                    {
                        // 日本語EUC（補助漢字付き）
                        c951 += 3;
                        i += 2;
                    }
                }
            }
            for (int i = 0; i < target - 1; i++)
            {
                b = bytes[i];
                c = bytes[i + 1];
                if ((0xC0 <= b && b <= 0xDF) && (0x80 <= c && c <= 0xBF))
                {
                    // UTF-8の2バイト文字
                    cUTF8 += 2;
                    i++;
                }
                else if (i < target - 2)
                {
                    var d2 = bytes[i + 2];
                    if (0xE0 <= b && b <= 0xEF && 0x80 <= c && c <= 0xBF && 0x80 <= d2 && d2 <= 0xBF)
                    {
                        // UTF-8の3バイト文字
                        cUTF8 += 3;
                        i += 2;
                    }
                }
            }

            // Only a strict maximum wins. For E3 81 82, the Shift_JIS pass counts E3 81 as a pair
            // (2), EUC finds nothing (0) and UTF-8 counts the three-byte form (3), so UTF8 is
            // returned; equal top scores fall through to null.
            if (c951 > c932 && c951 > cUTF8)
            {
                // 日本語EUC
                return Encoding.GetEncoding(51932);
            }
            if (c932 > c951 && c932 > cUTF8)
            {
                // Shift JIS
                return Encoding.GetEncoding(932);
            }
            if (cUTF8 > c932 && cUTF8 > c951)
            {
                // UTF-8
                return Encoding.UTF8;
            }

            // 判定せず
            return null;

        }
    }
}
