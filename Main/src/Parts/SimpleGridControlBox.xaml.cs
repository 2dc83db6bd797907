/*
 * Count display and first/last navigation bar for a data grid. Its two buttons call replaceable
 * actions, which by default jump to the first or last record of the whole grid.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using UiSupporting.DataGrid;

namespace Main.Parts
{
	public partial class SimpleGridControlBox
	{
		public Action FirstButtonAction { get; set; }
		public Action LastButtonAction { get; set; }

		public SimpleGridControlBox(XamDataGrid dataGrid, bool initializeAtLoad = false)
		{
			InitializeComponent();
			ClearCountText();

			if (initializeAtLoad)
			{
				// With initializeAtLoad, DataGridHelper.InitializeControlBox runs every time the
				// grid raises Loaded, not just once.
				dataGrid.Loaded += (_, _) => DataGridHelper.InitializeControlBox(dataGrid, this);
			}

			FirstButtonAction = () =>
			{
				DataPresenterCommands.RecordFirstOverall.Execute(null, dataGrid);
			};
			LastButtonAction = () =>
			{
				DataPresenterCommands.RecordLastOverall.Execute(null, dataGrid);
			};

			// The handlers read the properties at click time, so assigning FirstButtonAction or
			// LastButtonAction after construction changes what the buttons do.
			FirstButton.Click += (_, _) => FirstButtonAction();
			LastButton.Click += (_, _) => LastButtonAction();
		}

		public void SetCountText(string text)
		{
			CountTextBlock.Text = text;
		}

		/// <summary>
		/// "-" stands for no count, and the constructor starts the box in this state.
		/// </summary>
		public void ClearCountText()
		{
			SetCountText("-");
		}
	}
}
