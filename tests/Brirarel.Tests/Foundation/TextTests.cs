using System;
using UtilitiesLib.Basic;
using Xunit;

namespace Brirarel.Tests.Foundation
{
    public class TextTests
    {
        // "日本語のテキストです" in each encoding.
        private static readonly byte[] ShiftJis = { 0x93, 0xFA, 0x96, 0x7B, 0x8C, 0xEA, 0x82, 0xCC, 0x83, 0x65, 0x83, 0x4C, 0x83, 0x58, 0x83, 0x67, 0x82, 0xC5, 0x82, 0xB7 };
        private static readonly byte[] EucJp = { 0xC6, 0xFC, 0xCB, 0xDC, 0xB8, 0xEC, 0xA4, 0xCE, 0xA5, 0xC6, 0xA5, 0xAD, 0xA5, 0xB9, 0xA5, 0xC8, 0xA4, 0xC7, 0xA4, 0xB9 };
        private static readonly byte[] Iso2022Jp = { 0x1B, 0x24, 0x42, 0x46, 0x7C, 0x4B, 0x5C, 0x38, 0x6C, 0x24, 0x4E, 0x25, 0x46, 0x25, 0x2D, 0x25, 0x39, 0x25, 0x48, 0x24, 0x47, 0x24, 0x39, 0x1B, 0x28, 0x42 };
        private static readonly byte[] Utf8 = { 0xE6, 0x97, 0xA5, 0xE6, 0x9C, 0xAC, 0xE8, 0xAA, 0x9E, 0xE3, 0x81, 0xAE, 0xE3, 0x83, 0x86, 0xE3, 0x82, 0xAD, 0xE3, 0x82, 0xB9, 0xE3, 0x83, 0x88, 0xE3, 0x81, 0xA7, 0xE3, 0x81, 0x99 };

        [Fact]
        public void GetCodeTellsJapaneseEncodings()
        {
            // The code pages are 932 Shift-JIS, 51932 EUC-JP, 50220 ISO-2022-JP and 65001 UTF-8.
            Assert.Equal(932, TextUtility.GetCode(ShiftJis).CodePage);
            Assert.Equal(51932, TextUtility.GetCode(EucJp).CodePage);
            Assert.Equal(50220, TextUtility.GetCode(Iso2022Jp).CodePage);
            Assert.Equal(65001, TextUtility.GetCode(Utf8).CodePage);
            // Bytes all below 0x80 give US-ASCII (20127), not UTF-8.
            Assert.Equal(20127, TextUtility.GetCode(new byte[] { 0x41, 0x42 }).CodePage);
            // Bytes that fit none of the encodings give null.
            Assert.Null(TextUtility.GetCode(new byte[] { 0x41, 0x03, 0x80 }));
        }

        [Fact]
        public void TextSearcherNeedsEveryWordAndIgnoresWidth()
        {
            // The full-width space splits the words. Full-width letters and half-width kana match
            // their usual widths.
            var searcher = new TextSearcher("ＡＢＣ　ｶﾅ");
            // Each word must appear in one of the texts, and the texts may be different ones. A
            // null text is allowed.
            Assert.True(searcher.IsMatch("abc商事", null, "カナ"));
            Assert.False(searcher.IsMatch("abc商事"));
            // Passing false turns off the width matching.
            Assert.False(new TextSearcher("ＡＢＣ", false).IsMatch("ABC"));
            // A search of blanks only has no words and matches anything, even no text.
            Assert.True(new TextSearcher("  ").IsMatch());
        }

        [Fact]
        public void StableSorterKeepsOrderOfEqualKeys()
        {
            var sorter = new StableSorter<string>();
            sorter.Add("b1", 2);
            sorter.Add("a", 1);
            sorter.Add("b2", 2);
            Assert.Equal(new[] { "a", "b1", "b2" }, sorter.Sort());

            // Keys of another type switch the whole sort to the string keys.
            var mixed = new StableSorter<string>();
            // The third argument is a string key. Once keys of different types are mixed, all
            // items sort by it, so "1" puts y first.
            mixed.Add("x", 1, "2");
            mixed.Add("y", "one", "1");
            Assert.Equal(new[] { "y", "x" }, mixed.Sort());
        }

        [Fact]
        public void TimeUtilityJapaneseTexts()
        {
            Assert.Equal("45秒", TimeUtility.GetTimeStringFromSec(45));
            // 90 s is shown as decimal minutes.
            Assert.Equal("1.5分", TimeUtility.GetTimeStringFromSec(90));
            Assert.Equal("2時間", TimeUtility.GetTimeStringFromSec(7200));
            Assert.Equal("3日", TimeUtility.GetTimeStringFromSec(3 * 86400));

            var now = new DateTime(2024, 1, 10, 12, 0, 0);
            Assert.Equal("3分前", TimeUtility.GetRelativeString(now.AddMinutes(-3), now));
            // Ten days is shown in whole weeks.
            Assert.Equal("1週間後", TimeUtility.GetRelativeString(now.AddDays(10), now));
            // With false, the 前/後 suffix is left off.
            Assert.Equal("2時間", TimeUtility.GetRelativeString(now.AddHours(-2), now, false));
            Assert.Equal("現在", TimeUtility.GetRelativeString(now, now));
        }

        [Fact]
        public void TaskDelayOfMoreThan25DaysStillWaits()
        {
            // Task.Delay refuses a span of more than int.MaxValue milliseconds (about 24.8 days).
            // Wait returning false shows the task is still pending, not faulted.
            Assert.False(TimeUtility.TaskDelay(TimeSpan.FromDays(30)).Wait(200));
        }
    }
}
