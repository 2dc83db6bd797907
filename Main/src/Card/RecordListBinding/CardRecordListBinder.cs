/*
 * Links one card window to one record list pane so that both navigate the same records. Bind first
 * detaches any earlier links on either side, then installs one shared binder and shows the card's
 * position bar. Moves requested by the card go through the pane, which picks the target record,
 * and the card then displays it. While such a move runs, CardMoveRecordTo does nothing, and
 * UpdatePositionBar copies the pane's position into the bar.
 */
using DataStructure;
using UiSupporting.DataGrid;
using UiSupporting.Managers;
using UiSupporting.UiUtilities;

namespace Main.Card.RecordListBinding
{
    internal class CardRecordListBinder : ICardBinder
    {
        /// <summary>
        /// Held during card-driven moves; CardMoveRecordTo checks it and returns without moving the
        /// card again while the card's own move is running.
        /// </summary>
        private readonly NonReentrantBlock _cardMoveBlock = new NonReentrantBlock();

        private RecordPositionBar RecordPositionBar => _cardWindow.PositionBar;
        private readonly CardWindow _cardWindow;
        private readonly MainPanes.RecordList.RecordListPane _recordListPane;

        #region Properties

        public ITable Table => _recordListPane.Table;

        #endregion


        #region Init & Exit

        public static bool Bind(CardWindow cardWindow, MainPanes.RecordList.RecordListPane pane)
        {
            // Clearing old bindings first unlinks both former partners and hides the old bar. For
            // example, if this window was bound to another pane, that pane loses its binder too.
            cardWindow.CardRecordListBinder?.ClearBind();
            pane.CardRecordListBinder?.ClearBind();

            var binder = new CardRecordListBinder(cardWindow, pane);

            cardWindow.SetBinder(binder);
            pane.SetBinder(binder);

            cardWindow.PositionBar.Visibility = System.Windows.Visibility.Visible;
            binder.UpdatePositionBar();

            return true;
        }

        private CardRecordListBinder(CardWindow cardWindow, MainPanes.RecordList.RecordListPane pane)
        {
            _cardWindow = cardWindow;
            _recordListPane = pane;
        }

        public void ClearBind()
        {
            _cardWindow.SetBinder(null);
            _recordListPane.SetBinder(null);
            RecordPositionBar.Visibility = System.Windows.Visibility.Hidden;
        }

        #endregion


        #region Commands

        public bool CanMovePrevious()
        {
            return RecordPositionBar.CanMovePrevious();
        }

        public bool CanMoveNext()
        {
            return RecordPositionBar.CanMoveNext();
        }

        public void MoveRecord(bool toNext, RecordId currentRecordId)
        {
            // Uncommitted edits in the card block navigation, and the call returns without moving.
            if (_cardWindow.HasDataToCommit())
            {
                return;
            }

            using (_cardMoveBlock.Guard())
            {
                // The pane picks the next record relative to currentRecordId; null means the pane
                // did not move.
                var nextTargetId = _recordListPane.MoveActiveRecord(toNext, currentRecordId);

                if (nextTargetId != null)
                {
                    _cardWindow.MoveRecordTo(nextTargetId.Value);
                    return;
                }

                // When the card shows no record and the pane found no target, the card is still
                // reset to the empty record.
                if (currentRecordId.IsEmpty)
                {
                    _cardWindow.MoveRecordTo(RecordId.Empty);
                }
            }
        }

        public void MoveRecordTo(int dataIndex)
        {
            if (_cardWindow.HasDataToCommit())
            {
                return;
            }

            using (_cardMoveBlock.Guard())
            {
                var nextTargetId = _recordListPane.MoveActiveRecordTo(dataIndex);

                if (nextTargetId != null)
                {
                    _cardWindow.MoveRecordTo(nextTargetId.Value);
                }
            }
        }

        #endregion


        #region Record

        public IRootRecord GetCommittedRecord(int dataIndex)
        {
            return _recordListPane.GetCommittedRecord(dataIndex);
        }

        /// <summary>
        /// Returns null when the move was applied or ignored. When the card holds uncommitted
        /// edits, it brings the card window to the front and returns a message instead of moving.
        /// </summary>
        public string CardMoveRecordTo(RecordId recordId)
        {
            if (_cardMoveBlock.IsRunning)
            {
                return null;
            }

            if (_cardWindow.HasDataToCommit())
            {
                _cardWindow.Activate();
                return "連結したカードの編集を確定して下さい。";
            }

            _cardWindow.MoveRecordTo(recordId);
            return null;
        }

        public void UpdatePositionBar()
        {
            // The pane computes the position of the record the card shows; the card's move buttons
            // are refreshed after the bar holds the new position.
            var position = _recordListPane.GetPosition(_cardWindow.RecordId);
            RecordPositionBar.UpdatePosition(position);
            _cardWindow.UpdateMoveButtonEnable();
        }

        #endregion
    }
}
