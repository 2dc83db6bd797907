/*
 * Shows a thin bar whose filled part grows with the current record's place among all records. On
 * first hover it creates an enlarged popup, unless the PC setting sets the bar size to None.
 * UpdatePosition stores the position and resizes the fill; the navigation checks read the same
 * stored position, and an open popup receives the computed fill width.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using JetBrains.Annotations;
using Main.PcSetting;
using static UiSupporting.DataGrid.TablePage;

namespace Main.Card.RecordListBinding
{
    public partial class RecordPositionBar
    {
        private Position _position;
        private RecordPositionBarPopup _popup;

        public CardWindow CardWindow { get; private set; }

        public Position Position => _position;


        #region 初期化

        public RecordPositionBar()
        {
            InitializeComponent();

            // Re-running with the stored position keeps the fill proportional when the bar is
            // resized.
            TotalRectangle.SizeChanged += (_, _) =>
            {
                UpdatePosition(_position);
            };

            MouseEnter += MouseEnterHandler;
        }

        public void Initialize(CardWindow cardWindow)
        {
            CardWindow = cardWindow;
        }

        #endregion


        #region ポップアップ管理

        private void MouseEnterHandler(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_popup == null)
            {
                // Settings are read only on the first hover that creates the popup; missing
                // settings fall back to defaults.
                var content = PcSettingWindow.LoadContent()?.Card ?? new PcSettingCardContent();

                if (content.RecordPositionBarSize == CardRecordPositionBarSize.None)
                {
                    // With size None the handler unsubscribes itself, so this bar never opens a
                    // popup afterward.
                    MouseEnter -= MouseEnterHandler;
                    return;
                }

                _popup = new RecordPositionBarPopup(this, content.RecordPositionBarSize);
            }

            _popup.ShowPopup();
        }

        public bool HidePopup()
        {
            return _popup?.HidePopup() ?? false;
        }

        #endregion


        #region ナビゲーション

        public bool CanMovePrevious()
        {
            if (_position == null)
            {
                return false;
            }

            // A negative CurrentIndex means no current record; either direction is then allowed
            // whenever any record exists.
            if (_position.CurrentIndex < 0)
            {
                return _position.TotalRecords > 0;
            }

            return _position.CurrentIndex > 0;
        }

        public bool CanMoveNext()
        {
            if (_position == null)
            {
                return false;
            }

            if (_position.CurrentIndex < 0)
            {
                return _position.TotalRecords > 0;
            }

            // Example: with 5 records index 4 is the last, and 4 < 4 is false.
            return _position.CurrentIndex < _position.TotalRecords - 1;
        }

        #endregion


        #region その他

        /// <summary>
        /// ポジションバーを更新します。
        /// </summary>
        public void UpdatePosition(Position position)
        {
            _position = position;

            var totalAreaSize = TotalRectangle.ActualWidth;

            double positionWidth;

            // A null position, a negative index or a zero width (not laid out yet) gives an empty
            // fill.
            if (totalAreaSize > 0 && position?.CurrentIndex >= 0)
            {
                // Example: 250 wide, index 1 of 4 records gives ratio 2 and a fill of 125; Max
                // keeps at least 1 visible when the share is tiny.
                var ratio = position.CurrentIndex + 1;
                var positionAreaSize = totalAreaSize * ratio / position.TotalRecords;
                PositionRectangle.Width = positionWidth = System.Math.Max(1, positionAreaSize);
            }
            else
            {
                PositionRectangle.Width = positionWidth = 0;
            }

            _popup?.UpdatePosition(positionWidth);
        }

        #endregion
    }
}
