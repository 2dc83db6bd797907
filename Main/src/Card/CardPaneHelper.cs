/*
 * Holds a card window's data grid and cancels user drags of grid fields unless the field order is
 * kept custom, telling the user where to change it.
 */
using Infragistics.Windows.DataPresenter.Events;
using System.Windows;
using UiSupporting;
using UiSupporting.DataGrid;

namespace Main.Card
{
	internal class CardPaneHelper
	{
		private readonly UiGlobal _uiGlobal;
		private readonly CardWindow _cardWindow;
		private readonly Infragistics.Windows.DataPresenter.XamDataGrid _dataGrid;

		private bool IsLayoutEditing => _cardWindow.IsLayoutEditing;

		public CardPaneHelper(UiGlobal uiGlobal, CardWindow cardWindow, Infragistics.Windows.DataPresenter.XamDataGrid dataGrid)
		{
			_uiGlobal = uiGlobal;
			_cardWindow = cardWindow;
			_dataGrid = dataGrid;
		}

		public void CheckFieldPositionChanging(FieldPositionChangingEventArgs args)
		{
			// Only the Moved reason is vetoed.
			if(args.ChangeReason == Infragistics.Windows.DataPresenter.FieldPositionChangeReason.Moved &&
						!DataGridFieldManager.GetKeepFieldOrder(args.Field.Name, _dataGrid.FieldLayouts)) {
				args.Cancel = true;
				_uiGlobal.ShowMessage("列を移動するにはカード右上▼メニューの「タブ内の表示フィールド...」にて、" +
							"フィールド順を「カスタム」にして下さい。", "列の移動", MessageBoxButton.OK);
				return;
			}
		}
	}
}
