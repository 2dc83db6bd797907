using System.ComponentModel;
using System.Windows.Media;
using Infragistics.Windows.DataPresenter;

namespace UiSupporting.DataGrid
{
	/// <summary>
	/// Marks the record selectors of rows being edited (edit lock requested or held), so the user
	/// sees which rows have changes to commit.
	/// </summary>
	public class IconManager
	{
		/// <summary>
		/// Frozen so that one static brush can be shared by every selector.
		/// </summary>
		private static readonly Brush EditingBrush = CreateBrush(Color.FromRgb(0xFF, 0xE0, 0x80));

		private readonly XamDataGrid _dataGrid;

		public IconManager(XamDataGrid dataGrid)
		{
			_dataGrid = dataGrid;
		}

		public void AddIcon(RecordSelector recordSelector)
		{
			// A selector can be reused for another record, so the handler moves from the old
			// record to the new one.
			recordSelector.DataContextChanged += (_, e) =>
			{
				if (GetViewRecord(e.OldValue) is INotifyPropertyChanged oldRecord)
					oldRecord.PropertyChanged -= Handler;
				if (GetViewRecord(e.NewValue) is INotifyPropertyChanged newRecord)
					newRecord.PropertyChanged += Handler;
				Update(recordSelector);
			};
			if (GetViewRecord(recordSelector.DataContext) is INotifyPropertyChanged record)
				record.PropertyChanged += Handler;
			Update(recordSelector);

			// The local function keeps one identity per AddIcon call, so the -= above removes the
			// same delegate that was added.
			void Handler(object sender, PropertyChangedEventArgs e)
			{
				if (e.PropertyName == nameof(ViewRootRecord.EditStatus))
					_dataGrid.Dispatcher.BeginInvoke((System.Action)(() => Update(recordSelector)));
			}
		}

		private static IViewRecord GetViewRecord(object dataContext)
		{
			// The DataContext is either a DataRecord wrapping the view record or the view record
			// itself.
			return (dataContext as DataRecord)?.DataItem as IViewRecord ?? dataContext as IViewRecord;
		}

		private static void Update(RecordSelector recordSelector)
		{
			var viewRoot = GetViewRecord(recordSelector.DataContext)?.ViewRoot;
			var isEditing = viewRoot != null && viewRoot.EditStatus.HasDataToCommit();
			if (isEditing)
			{
				recordSelector.Background = EditingBrush;
				recordSelector.ToolTip = "編集中";
			}
			else
			{
				// ClearValue instead of assigning a value, so the background and tooltip from
				// styles come back.
				recordSelector.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
				recordSelector.ClearValue(System.Windows.FrameworkElement.ToolTipProperty);
			}
		}

		private static Brush CreateBrush(Color color)
		{
			var brush = new SolidColorBrush(color);
			brush.Freeze();
			return brush;
		}
	}
}
