// Stand-in for Aspose.Cells (a paid package that is not used), written from its callers in Main.
// Paper sizes carry the Windows paper numbers that .xlsx stores; sizes and margins are held here and the
// standard ones are handed to ClosedXML's page setup. A custom paper size lives only in memory.
using System.Collections.Generic;
using ClosedXML.Excel;

namespace Aspose.Cells
{
    public enum PaperSizeType
    {
        PaperCustom = 0,
        Custom = PaperCustom,
        PaperLetter = 1,
        PaperTabloid = 3,
        PaperLegal = 5,
        PaperStatement = 6,
        PaperExecutive = 7,
        PaperA3 = 8,
        PaperA4 = 9,
        PaperA5 = 11,
        PaperB4 = 12,
        PaperB5 = 13,
        PaperFolio = 14,
        PaperEnvelope10 = 20,
        PaperEnvelopeDL = 27,
        PaperEnvelopeC5 = 28,
        PaperEnvelopeC6 = 31,
        PaperEnvelopeMonarch = 37,
        PaperJapanesePostcard = 43,
        Paper10x11 = 45,
        PaperA2 = 66,
        PaperJapaneseDoublePostcard = 69,
        PaperA6 = 70,
        PaperJapaneseEnvelopeChou3 = 73,
        PaperA3Rotated = 76,
        PaperA4Rotated = 77,
        PaperA5Rotated = 78,
        PaperB4JISRotated = 79,
        PaperJISB4Rotated = PaperB4JISRotated,
        PaperB5JISRotated = 80,
        PaperJISB5Rotated = PaperB5JISRotated,
        PaperJapanesePostcardRotated = 81,
        PaperJapaneseDoublePostcardRotated = 82,
        PaperA6Rotated = 83,
        PaperJapaneseEnvelopeYou4 = 91,
    }

    public enum PageOrientationType
    {
        Portrait,
        Landscape,
    }

    public class PageSetup
    {
        private const double MillimetersPerInch = 25.4;

        // Width and height in millimetres of each standard paper (ISO 216, JIS P 0138, US sizes).
        private static readonly Dictionary<PaperSizeType, (double Width, double Height)> PaperMillimeters =
            new Dictionary<PaperSizeType, (double, double)>
            {
                [PaperSizeType.PaperLetter] = (215.9, 279.4), [PaperSizeType.PaperTabloid] = (279.4, 431.8),
                [PaperSizeType.PaperLegal] = (215.9, 355.6), [PaperSizeType.PaperStatement] = (139.7, 215.9),
                [PaperSizeType.PaperExecutive] = (184.15, 266.7), [PaperSizeType.PaperA3] = (297, 420),
                [PaperSizeType.PaperA4] = (210, 297), [PaperSizeType.PaperA5] = (148, 210),
                [PaperSizeType.PaperB4] = (257, 364), [PaperSizeType.PaperB5] = (182, 257),
                [PaperSizeType.PaperFolio] = (215.9, 330.2), [PaperSizeType.PaperEnvelope10] = (104.775, 241.3),
                [PaperSizeType.PaperEnvelopeDL] = (110, 220), [PaperSizeType.PaperEnvelopeC5] = (162, 229),
                [PaperSizeType.PaperEnvelopeC6] = (114, 162), [PaperSizeType.PaperEnvelopeMonarch] = (98.425, 190.5),
                [PaperSizeType.PaperJapanesePostcard] = (100, 148), [PaperSizeType.Paper10x11] = (254, 279.4),
                [PaperSizeType.PaperA2] = (420, 594), [PaperSizeType.PaperJapaneseDoublePostcard] = (200, 148),
                [PaperSizeType.PaperA6] = (105, 148), [PaperSizeType.PaperJapaneseEnvelopeChou3] = (120, 235),
                [PaperSizeType.PaperA3Rotated] = (420, 297), [PaperSizeType.PaperA4Rotated] = (297, 210),
                [PaperSizeType.PaperA5Rotated] = (210, 148), [PaperSizeType.PaperB4JISRotated] = (364, 257),
                [PaperSizeType.PaperB5JISRotated] = (257, 182), [PaperSizeType.PaperJapanesePostcardRotated] = (148, 100),
                [PaperSizeType.PaperJapaneseDoublePostcardRotated] = (148, 200), [PaperSizeType.PaperA6Rotated] = (148, 105),
                [PaperSizeType.PaperJapaneseEnvelopeYou4] = (105, 235),
            };

        private readonly IXLPageSetup _setup;
        private PaperSizeType _paperSize;
        private double _customWidth;
        private double _customHeight;

        internal PageSetup(IXLPageSetup setup)
        {
            _setup = setup;
            _paperSize = (PaperSizeType)(int)setup.PaperSize;
        }

        public PaperSizeType PaperSize
        {
            get => _paperSize;
            set
            {
                _paperSize = value;
                if (value != PaperSizeType.PaperCustom) _setup.PaperSize = (XLPaperSize)(int)value;
            }
        }

        /// <summary>Paper width in inches.</summary>
        public double PaperWidth => _paperSize == PaperSizeType.PaperCustom
            ? _customWidth
            : (PaperMillimeters.TryGetValue(_paperSize, out var size) ? size.Width : 210) / MillimetersPerInch;

        /// <summary>Paper height in inches.</summary>
        public double PaperHeight => _paperSize == PaperSizeType.PaperCustom
            ? _customHeight
            : (PaperMillimeters.TryGetValue(_paperSize, out var size) ? size.Height : 297) / MillimetersPerInch;

        /// <summary>Sets a paper of the given width and height in inches.</summary>
        public void CustomPaperSize(double width, double height)
        {
            _paperSize = PaperSizeType.PaperCustom;
            _customWidth = width;
            _customHeight = height;
        }

        public PageOrientationType Orientation
        {
            get => _setup.PageOrientation == XLPageOrientation.Landscape ? PageOrientationType.Landscape : PageOrientationType.Portrait;
            set => _setup.PageOrientation = value == PageOrientationType.Landscape ? XLPageOrientation.Landscape : XLPageOrientation.Portrait;
        }

        // Margins in centimetres (.xlsx keeps inches).
        public double LeftMargin
        {
            get => _setup.Margins.Left * 2.54;
            set => _setup.Margins.Left = value / 2.54;
        }

        public double TopMargin
        {
            get => _setup.Margins.Top * 2.54;
            set => _setup.Margins.Top = value / 2.54;
        }

        public double RightMargin
        {
            get => _setup.Margins.Right * 2.54;
            set => _setup.Margins.Right = value / 2.54;
        }

        public double BottomMargin
        {
            get => _setup.Margins.Bottom * 2.54;
            set => _setup.Margins.Bottom = value / 2.54;
        }
    }
}
