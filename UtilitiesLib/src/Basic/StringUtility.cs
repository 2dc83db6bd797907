using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace UtilitiesLib.Basic {
	/// <summary>文字列に対するユーティリティ</summary>
	public static class StringUtility {
		/// <summary>アプリの付属データ(Contents)のフォルダ。起動時に設定される</summary>
		public static string? ContentsDir { get; set; }

		// 半角カナ(U+FF61..U+FF9F)に対応する全角文字。濁点・半濁点は別に扱う
		private const string HankakuKana = "｡｢｣､･ｦｧｨｩｪｫｬｭｮｯｰｱｲｳｴｵｶｷｸｹｺｻｼｽｾｿﾀﾁﾂﾃﾄﾅﾆﾇﾈﾉﾊﾋﾌﾍﾎﾏﾐﾑﾒﾓﾔﾕﾖﾗﾘﾙﾚﾛﾜﾝﾞﾟ";
		/// <summary>
		/// Index-aligned with HankakuKana: both conversions map by position, so the two strings
		/// must keep the same length and order.
		/// </summary>
		private const string ZenkakuKana = "。「」、・ヲァィゥェォャュョッーアイウエオカキクケコサシスセソタチツテトナニヌネノハヒフヘホマミムメモヤユヨラリルレロワン゛゜";
		private const string DakutenBase = "カキクケコサシスセソタチツテトハヒフヘホウ";
		private const string DakutenDone = "ガギグゲゴザジズゼゾダヂヅデドバビブベボヴ";
		private const string HandakutenBase = "ハヒフヘホ";
		private const string HandakutenDone = "パピプペポ";

		private static readonly Regex EmailRegex = new Regex(@"^[A-Za-z0-9!#$%&'*+/=?^_`{|}~.-]+@[A-Za-z0-9-]+(\.[A-Za-z0-9-]+)+$", RegexOptions.Compiled);

		/// <summary>全角英数記号・全角スペース・全角カナを半角にする。nullはnullのまま</summary>
		public static string ToHankaku(this string str) {
			if (str == null) return null!;
			var buf = new StringBuilder(str.Length);
			foreach (var c in str) {
				// A fixed offset maps U+FF01..U+FF5E onto ASCII '!'..'~', e.g. 'Ａ' becomes 'A'.
				if ('！' <= c && c <= '～') {
					buf.Append((char)(c - '！' + '!'));
				} else if (c == '　') {
					buf.Append(' ');
				} else if (c == '￥') {
					buf.Append('\\');
				} else {
					int i;
					// Voiced kana are not in ZenkakuKana, so they are checked first and split into
					// base plus mark, e.g. 'ガ' becomes 'ｶﾞ'; output can be longer than input.
					if ((i = DakutenDone.IndexOf(c)) >= 0) {
						buf.Append(HankakuKana[ZenkakuKana.IndexOf(DakutenBase[i])]).Append('ﾞ');
					} else if ((i = HandakutenDone.IndexOf(c)) >= 0) {
						buf.Append(HankakuKana[ZenkakuKana.IndexOf(HandakutenBase[i])]).Append('ﾟ');
					} else if ((i = ZenkakuKana.IndexOf(c)) >= 0) {
						buf.Append(HankakuKana[i]);
					} else {
						buf.Append(c);
					}
				}
			}
			return buf.ToString();
		}

		/// <summary>半角英数記号・半角スペース・半角カナを全角にする。濁点付きの半角カナは1文字にまとめる</summary>
		public static string ToZenkaku(this string str) {
			if (str == null) return null!;
			var buf = new StringBuilder(str.Length);
			for (var n = 0; n < str.Length; n++) {
				var c = str[n];
				if ('!' <= c && c <= '~') {
					buf.Append((char)(c - '!' + '！'));
				} else if (c == ' ') {
					buf.Append('　');
				} else {
					var i = HankakuKana.IndexOf(c);
					if (i < 0) {
						buf.Append(c);
						continue;
					}
					var z = ZenkakuKana[i];
					var next = n + 1 < str.Length ? str[n + 1] : '\0';
					int j;
					// A mark after a kana that cannot take it is left for the next pass, which
					// writes it as '゛' or '゜'.
					if (next == 'ﾞ' && (j = DakutenBase.IndexOf(z)) >= 0) {
						z = DakutenDone[j];
						n++;
					} else if (next == 'ﾟ' && (j = HandakutenBase.IndexOf(z)) >= 0) {
						z = HandakutenDone[j];
						n++;
					}
					buf.Append(z);
				}
			}
			return buf.ToString();
		}

		/// <summary>あいまい比較用に正規化する(全角英数は半角、半角カナは全角、英字は小文字)。nullはnullのまま</summary>
		public static string Normalize(string str) =>
			str?.Normalize(NormalizationForm.FormKC).ToLowerInvariant()!;

		/// <summary>整数に変換する。変換できないとき、またはallowMinusがfalseで負数のときは0</summary>
		public static int GetInt(this string str, bool allowMinus = true) {
			if (str == null) return 0;
			// Without AllowLeadingSign, "+5" also yields 0; out-of-range values yield 0 in both
			// modes.
			var style = allowMinus ? NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign : NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite;
			return int.TryParse(str, style, CultureInfo.InvariantCulture, out var value) ? value : 0;
		}

		/// <summary>全角数字も受け付けて整数に変換する</summary>
		public static bool TryParseInt(string str, out int value) {
			value = 0;
			if (str == null) return false;
			// ToHankaku runs before Trim so full-width spaces and a full-width minus are handled
			// too.
			return int.TryParse(str.ToHankaku().Trim(), NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out value);
		}

		public static string ToCommaString(this int value) => value.ToString("#,0", CultureInfo.InvariantCulture);

		public static string ToCommaString(this long value) => value.ToString("#,0", CultureInfo.InvariantCulture);

		/// <summary>メールアドレスとして妥当か。allowMultipleなら「,」「;」区切りの複数アドレスも可</summary>
		public static bool IsValidEmail(this string email, bool allowMultiple = true) {
			if (string.IsNullOrWhiteSpace(email)) return false;
			// A trailing ',' or ';' leaves an empty piece that fails the regex, making the whole
			// check false.
			var addresses = allowMultiple ? email.Split(',', ';').Select(a => a.Trim()).ToArray() : new[] { email.Trim() };
			return addresses.All(a => EmailRegex.IsMatch(a));
		}

		/// <summary>
		/// 日付・時刻として読めるように入力文字列を補正する。全角は半角に、「年」「.」「-」は「/」にし、
		/// 8桁の数字は yyyyMMdd、年のない日付は今年とみなす。補正できないときはnull
		/// </summary>
		public static string? CorrectDateTime(string text) {
			if (string.IsNullOrWhiteSpace(text)) return null;
			var str = text.ToHankaku().Trim();
			// 日 becomes a space to split date from time; e.g. "2024年3月5日 10時30分" ends as "2024/3/5
			// 10:30" after the trim below.
			str = Regex.Replace(str, "[年月.\\-]", "/").Replace("日", " ").Replace("時", ":").Replace("分", ":").Replace("秒", "");
			str = Regex.Replace(str, "\\s+", " ").Trim().TrimEnd(':', '/');
			var digits = Regex.Match(str, "^(\\d{4})(\\d{2})(\\d{2})(?: (.*))?$");
			if (digits.Success) str = $"{digits.Groups[1].Value}/{digits.Groups[2].Value}/{digits.Groups[3].Value} {digits.Groups[4].Value}".Trim();

			var m = Regex.Match(str, "^(?:(\\d{1,4})/)?(\\d{1,2})/(\\d{1,2})(?: (\\d{1,2})(?::(\\d{1,2}))?(?::(\\d{1,2}))?)?$");
			if (!m.Success) return null;
			var year = m.Groups[1].Success ? int.Parse(m.Groups[1].Value) : DateTime.Today.Year;
			// Two-digit years are taken as 20xx.
			if (year < 100) year += 2000;
			var month = int.Parse(m.Groups[2].Value);
			var day = int.Parse(m.Groups[3].Value);
			var hour = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0;
			var minute = m.Groups[5].Success ? int.Parse(m.Groups[5].Value) : 0;
			var second = m.Groups[6].Success ? int.Parse(m.Groups[6].Value) : 0;
			// Everything is range-checked before the DateTime constructor, so it does not throw
			// here; month is checked before DaysInMonth, which throws on a bad month.
			if (year < 1 || month < 1 || 12 < month || day < 1 || DateTime.DaysInMonth(year, month) < day || 23 < hour || 59 < minute || 59 < second) return null;
			var dateTime = new DateTime(year, month, day, hour, minute, second);
			return m.Groups[4].Success ? dateTime.ToString("yyyy/MM/dd HH:mm:ss", CultureInfo.InvariantCulture) : dateTime.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture);
		}

		/// <summary>URLのパスに使えるBase64(「+」→「-」、「/」→「_」、パディングなし)</summary>
		public static string UrlPathEncode(byte[] bytes) =>
			Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

		/// <summary>UrlPathEncodeの逆変換。Base64として不正ならFormatException</summary>
		public static byte[] UrlPathDecode(string str) {
			var b64 = str.Replace('-', '+').Replace('_', '/');
			// Restores padding: length 6 gets "==", a multiple of 4 gets none; length 4n+1 is
			// still invalid and throws.
			return Convert.FromBase64String(b64 + new string('=', (4 - b64.Length % 4) % 4));
		}

		/// <summary>UTF-8でURLエンコードする</summary>
		public static string UrlEncode(string str) => Uri.EscapeDataString(str ?? "");

		/// <summary>16進文字列をバイト列にする。不正な文字列ならnull</summary>
		public static byte[]? ParseHexString(string str) {
			if (str == null || str.Length % 2 != 0) return null;
			var bytes = new byte[str.Length / 2];
			for (var i = 0; i < bytes.Length; i++) {
				// Two characters per byte; both letter cases are accepted, but a "0x" prefix or a
				// sign is not.
				if (!byte.TryParse(str.Substring(i * 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out bytes[i]))
					return null;
			}
			return bytes;
		}

		/// <summary>バイト列を小文字の16進文字列にする</summary>
		public static string GetHexString(byte[] bytes) {
			var buf = new StringBuilder(bytes.Length * 2);
			foreach (var b in bytes)
				buf.Append(b.ToString("x2", CultureInfo.InvariantCulture));
			return buf.ToString();
		}

		public static bool IsDigitOnly(string str) => !string.IsNullOrEmpty(str) && str.All(c => '0' <= c && c <= '9');

		/// <summary>数字だけを取り出す</summary>
		public static string DigitOnlyString(string str) => new string((str ?? "").Where(c => '0' <= c && c <= '9').ToArray());

		/// <summary>数値を0-9a-zの36進で短く表す(負数は先頭に「-」)</summary>
		public static string GetShortDigits(long value) {
			const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
			if (value == 0) return "0";
			var negative = value < 0;
			var buf = new StringBuilder();
			// Works on the unsigned magnitude so long.MinValue does not overflow.
			var v = negative ? (ulong)(-(value + 1)) + 1 : (ulong)value;
			while (v > 0) {
				// Digits come out least significant first, so each is inserted at the front; e.g.
				// 71 gives "1z".
				buf.Insert(0, digits[(int)(v % 36)]);
				v /= 36;
			}
			return negative ? "-" + buf : buf.ToString();
		}

		/// <summary>すべての文字列に共通する先頭部分。要素がないときやnullを含むときは空文字列</summary>
		public static string GetCommonPrefix(IEnumerable<string> strings) {
			string? prefix = null;
			foreach (var s in strings) {
				if (s == null) return "";
				if (prefix == null) {
					prefix = s;
					continue;
				}
				var len = 0;
				while (len < prefix.Length && len < s.Length && prefix[len] == s[len]) len++;
				prefix = prefix.Substring(0, len);
				// An empty prefix cannot grow back, so the rest of the sequence is not read.
				if (len == 0) break;
			}
			return prefix ?? "";
		}

		/// <summary>ふりがな(全角カタカナ)にする。ひらがなと半角カナはカタカナになり、読みの分からない文字はそのまま</summary>
		public static string GetPhonetic(string str) {
			if (str == null) return null!;
			var buf = new StringBuilder(str.Length);
			// FormKC first turns half-width kana into full-width, so only the hiragana-to-katakana
			// offset remains.
			foreach (var c in str.Normalize(NormalizationForm.FormKC))
				buf.Append('ぁ' <= c && c <= 'ゖ' ? (char)(c - 'ぁ' + 'ァ') : c);
			return buf.ToString();
		}

		/// <summary>1文字2バイト(リトルエンディアン)の列を文字列にする</summary>
		public static char[] BytesToChars(this byte[] bytes) {
			var chars = new char[bytes.Length / 2];
			for (var i = 0; i < chars.Length; i++)
				chars[i] = (char)(bytes[i * 2] | (bytes[i * 2 + 1] << 8));
			return chars;
		}

		/// <summary>文字を1文字2バイト(リトルエンディアン)の列にする</summary>
		public static byte[] CharsToBytes(this IEnumerable<char> chars) {
			var list = new List<byte>();
			foreach (var c in chars) {
				list.Add((byte)(c & 0xff));
				list.Add((byte)(c >> 8));
			}
			return list.ToArray();
		}
	}
}
