/*
 * Holds a fixed table of paper definitions built once during static initialisation. Lookups go two
 * ways: from Aspose paper type to definition, and from display name back to paper type. Both
 * dictionaries are derived from the same Add calls, which also fill an ordered list. A debug-only
 * Dump applies each type to a scratch workbook and compares the size Aspose reports with the
 * table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Aspose.Cells;
using Main.Tools;
using UtilitiesLib.Basic;

namespace Main.Output
{
    /// <summary>
    /// Excel 用紙定義。
    /// </summary>
    static class PaperDefinitions
    {
        #region クラス変数

        /// <summary>用紙定義リスト</summary>
        private static readonly IList<PaperDefinition> DefinitionList = new List<PaperDefinition>();

        /// <summary>用紙設定タイプに対応する定義</summary>
        private static readonly Dictionary<PaperSizeType, PaperDefinition> DefinitionDic = GetDictionary();

        /// <summary>用紙名称に対応する用紙設定タイプ</summary>
        private static readonly Dictionary<string, PaperSizeType> SizeTypeDic = GetSizeTypes(DefinitionDic);

        #endregion


        #region ディクショナリ初期化

        /// <summary>定義を追加して、ディクショナリを作る。</summary>
        /// <returns></returns>
        private static Dictionary<PaperSizeType, PaperDefinition> GetDictionary()
        {
            // This runs from a static field initializer. It depends on DefinitionList being
            // declared, and so initialised, above DefinitionDic, because Add writes into that
            // list; reordering the fields would leave the list null here.
            Dictionary<PaperSizeType, PaperDefinition> dictionary = new Dictionary<PaperSizeType, PaperDefinition>();

            // The custom entry is 0 × 0 mm, so its EqualsPaperSize only matches page sizes within
            // 0.2 mm of zero in both directions.
            Add(dictionary, PaperSizeType.PaperCustom , "カスタム", 0, 0);

            Add(dictionary, PaperSizeType.PaperA2        , "A2"      , 420     , 594);
            Add(dictionary, PaperSizeType.PaperA3        , "A3"      , 297     , 420);
            Add(dictionary, PaperSizeType.PaperA4        , "A4"      , 210     , 297);
            Add(dictionary, PaperSizeType.PaperA5        , "A5"      , 148     , 210);
            Add(dictionary, PaperSizeType.PaperA6        , "A6"      , 105     , 148);
            Add(dictionary, PaperSizeType.PaperB4        , "B4"      , 257     , 364);
            Add(dictionary, PaperSizeType.PaperB5        , "B5"      , 182     , 257);
            Add(dictionary, PaperSizeType.PaperJapanesePostcard, "はがき"  , 100     , 148);
            Add(dictionary, PaperSizeType.PaperJapaneseDoublePostcardRotated, "往復はがき", 148  , 200);

            // Rotated entries list the same sheet as the portrait entry with width and height
            // swapped, e.g. A4 is 210 × 297 and A4横 is 297 × 210.
            Add(dictionary, PaperSizeType.PaperA3Rotated    , "A3横"    , 420     , 297);
            Add(dictionary, PaperSizeType.PaperA4Rotated    , "A4横"    , 297     , 210);
            Add(dictionary, PaperSizeType.PaperA5Rotated    , "A5横"    , 210     , 148);
            Add(dictionary, PaperSizeType.PaperA6Rotated    , "A6横"    , 148     , 105);
            Add(dictionary, PaperSizeType.PaperB4JISRotated , "B4横"    , 364     , 257);
            Add(dictionary, PaperSizeType.PaperB5JISRotated , "B5横"    , 257     , 182);
            Add(dictionary, PaperSizeType.PaperJapanesePostcardRotated, "はがき横"  , 148   , 100);

            // Inch-based sizes are entered in millimetres at 25.4 mm per inch, e.g. 8.5 in × 25.4
            // = 215.9 mm and 11 in × 25.4 = 279.4 mm.
            Add(dictionary, PaperSizeType.PaperLetter    , "8.5x11\" (レター)"       , 215.9, 279.4);
            Add(dictionary, PaperSizeType.PaperLegal     , "8.5x14\" (Legal)"        , 215.9, 355.6);
            Add(dictionary, PaperSizeType.PaperFolio     , "8.5x13\" (Legal13)"      , 215.9, 330.2);
            Add(dictionary, PaperSizeType.PaperExecutive , "7.25x10.5\" (Executive)" , 184.2, 266.7);
            Add(dictionary, PaperSizeType.Paper10x11     , "10x11\""                 , 254  , 279.4);
            Add(dictionary, PaperSizeType.PaperTabloid   , "11x17\" (Tabloid)"       , 279.4, 431.8);
            Add(dictionary, PaperSizeType.PaperStatement , "5.5x8.5\" (Statement)"   , 139.7, 215.9);

            Add(dictionary, PaperSizeType.PaperEnvelopeC5     ,     "封筒C5"     , 162, 229);
            Add(dictionary, PaperSizeType.PaperEnvelopeMonarch,     "封筒モナーク", 98.4, 190.5);
            Add(dictionary, PaperSizeType.PaperEnvelope10     ,     "封筒#10"    , 104.8, 241.3);
            Add(dictionary, PaperSizeType.PaperEnvelopeDL     ,     "封筒DL"     , 110, 220);
            Add(dictionary, PaperSizeType.PaperEnvelopeC6     ,     "封筒洋型2号", 114, 162);
            Add(dictionary, PaperSizeType.PaperJapaneseEnvelopeYou4  ,    "封筒洋型4号", 105, 235);
            Add(dictionary, PaperSizeType.PaperJapaneseEnvelopeChou3 ,     "封筒長形3号", 120, 235);

            return dictionary;
        }

        /// <summary>
        /// The definition goes into both the ordered list and the dictionary. A repeated paper type
        /// makes Dictionary.Add throw, which surfaces as a type-initialisation failure of this
        /// class.
        /// </summary>
        private static void Add(Dictionary<PaperSizeType, PaperDefinition> dic, PaperSizeType paperSize,
            string name, double width, double height)
        {
            PaperDefinition definition = new PaperDefinition(name, paperSize, width, height);
            DefinitionList.Add(definition);
            dic.Add(paperSize, definition);
        }

        private static Dictionary<string, PaperSizeType> GetSizeTypes(
            Dictionary<PaperSizeType, PaperDefinition> dictionary)
        {
            // This inverts the table by display name, so every name must be unique. A duplicate
            // name makes ToDictionary throw during static initialisation.
            return dictionary.ToDictionary(pair => pair.Value.Name, pair => pair.Key);
        }

        #endregion ディクショナリ初期化


        #region 見つける

        /// <summary>用紙設定タイプから用紙定義を見つける。未定義の場合は null。</summary>
        /// <param name="paperSize"></param>
        /// <returns></returns>
        public static PaperDefinition Get(PaperSizeType paperSize)
        {
            PaperDefinition definition;
            // When the type is not in the table, TryGetValue leaves the out variable null, and
            // that null is what callers receive.
            DefinitionDic.TryGetValue(paperSize, out definition);
            return definition;
        }

        /// <summary>用紙名称から用紙設定タイプを見つける。見つからない場合は既定値。</summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static PaperSizeType GetPaperSizeType(string name)
        {
            PaperSizeType type;
            // When the name is unknown, the result is the enum's zero value rather than an error.
            // A null name makes the dictionary lookup throw ArgumentNullException.
            SizeTypeDic.TryGetValue(name, out type);
            return type;
        }

        #endregion 見つける


        #region Debug

        /// <summary>
        /// This method is compiled out of non-DEBUG builds, so calls to it vanish in release.
        /// </summary>
        [Conditional("DEBUG")]
        public static void Dump()
        {
            // The license is set before creating a Workbook because the Aspose objects below are
            // used for real page measurements.
            ExternalLibrary.SetAsposeCellsLicense();

            using (Workbook workbook = new Workbook())
            {
                PageSetup page = workbook.Worksheets[0].PageSetup;
                double maxDiff = 0;

                foreach (PaperDefinition definition in DefinitionList)
                {
                    // Assigning the type makes Aspose report that type's own page dimensions
                    // through PaperWidth and PaperHeight.
                    page.PaperSize = definition.PaperSize;

                    // The reported sizes are in inches and are converted here at 25.4 mm per inch.
                    double width = page.PaperWidth * 25.4;
                    double height = page.PaperHeight * 25.4;
                    // The flag is true when a type other than A4 reports A4's 210 × 297 mm within
                    // 0.1 mm. Such entries print nothing and are left out of maxDiff.
                    bool equalsA4 = definition.PaperSize != PaperSizeType.PaperA4 &&
                        Math.Abs(width - 210) < 0.1 && Math.Abs(height - 297) < 0.1;

                    if (!equalsA4)
                    {
                        Debug.Write(string.Format("{0} x {1} mm", width, height));
                    }

                    // The larger of the width and height deviations from the table is taken. For
                    // example, reported 215.9 × 279.5 against 215.9 × 279.4 gives 0.1.
                    double diff = Math.Max(Math.Abs(width - definition.Width), Math.Abs(height - definition.Height));

                    if (!equalsA4 && !(diff < 0.1))
                    {
                        Debug.Write(string.Format(", diff {0} mm", diff));
                    }

                    if (!equalsA4)
                    {
                        maxDiff = Math.Max(maxDiff, diff);
                    }
                }
            }
        }
        #endregion Debug
    }
}
