/*
 * Lets the user choose a printer, copy count, page range, paper size, orientation, margin, scale
 * and conditional formatting for printing the record list table, shows a preview, then prints. All
 * choices live in a PrintPageInfo obtained from PrintManager. Most control handlers write into it
 * and call UpdatePreview, which regenerates the Infragistics report preview on the dispatcher. The
 * printing grid and its Report are built only after the window has loaded. OK stops any running
 * preview before applying the real page range and printing, and closing waits for a running
 * preview before saving profile settings.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Printing;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using Infragistics.Controls.Editors;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.Reporting;
using Main.Data;
using Main.LayoutKeeping;
using Main.MainPanes.RecordList;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.UiUtilities;
using UiSupporting.UserControls;
using SelectionChangedEventArgs = Infragistics.Controls.Editors.SelectionChangedEventArgs;

namespace Main.Print.Table
{
	public partial class TablePrintWindow
	{
		private readonly UiGlobal _uiGlobal;
		private readonly RecordListPane _recordListPane;
		private readonly PrintPageInfo _pageInfo;
		private XamDataGrid _dataGrid;
		private Report _report;
		private PrintQueue _printQueue;
		/// <summary>
		/// Shared by every handler wrapped with NonReentrant; UpdateControls holds its Guard while
		/// it writes values into those controls.
		/// </summary>
		private readonly NonReentrantBlock _eventBlock = new NonReentrantBlock();
		/// <summary>
		/// Passed to GetPrintingDataGrid; SetupReportSettings later toggles its FormattingConverter
		/// to switch conditional formatting on or off.
		/// </summary>
		private readonly RecordListPane.DataGridParam _dataGridParam = new RecordListPane.DataGridParam();
		/// <summary>
		/// True from the start of a preview loop until the loop exits. _retryPreview is set when
		/// another preview request arrives while that loop runs.
		/// </summary>
		private bool _previewing;
		private bool _retryPreview;
		private MainContainer Main => _uiGlobal.Container<MainContainer>();
		private LayoutKeeper LayoutKeeper => Main.LayoutKeeper;
		private PrintManager PrintManager => Main.PrintManager;

		public TablePrintWindow(UiGlobal uiGlobal, RecordListPane recordListPane, PrintQueue printQueue)
		{
			InitializeComponent();

			_uiGlobal = uiGlobal;
			_recordListPane = recordListPane;
			_printQueue = printQueue;
			// Page settings are looked up per print type, table id and print queue.
			_pageInfo = PrintManager.GetPageInfo(PrintType.Table, recordListPane.Table.Id, _printQueue);

			var items = PrintManager.GetPrintQueueItems(out var defItem);
			// Matched by FullName, not by reference, because the passed queue and the list items
			// are separate objects.
			var targetQueue = items.FirstOrDefault(item => item.Value.FullName == _printQueue?.FullName);

			HelpHyperlink.Click += (a, b) =>
			{
				uiGlobal.JumpWebPage("https://www.help.example/_print_table/");
			};

			PrinterComboEditor.DisplayMemberPath = "DisplayText";
			PrinterComboEditor.ItemsSource = items;
			PrinterComboEditor.SelectedItem = targetQueue ?? defItem;
			// The passed queue is not in the list, so the default item is adopted through
			// SetPrintQueue, keeping _pageInfo and PrintManager in step with the combo. This runs
			// before SelectionChanged is attached, so no preview is requested yet.
			if (targetQueue == null)
			{
				this.SetPrintQueue((PrinterComboEditor.SelectedItem as ComboEditorItem<PrintQueue>)?.Value);
			}
			PrinterComboEditor.SelectionChanged += NonReentrant.Get<SelectionChangedEventArgs>(PrinterComboEditorSelectionChanged, _eventBlock);

			CopyCountInput.Mask = "{number:1-9999}";
			CopyCountInput.ValueType = typeof(int);
			CopyCountInput.Value = _pageInfo.CopyCount;
			// Copy count and page range only update _pageInfo and do not refresh the preview. They
			// take effect at print time, when SetupReportSettings is called with setPageRange
			// true.
			CopyCountInput.ValueChanged += (a, b) => { _pageInfo.CopyCount = CopyCountInput.Value as int?; };

			PageRangeStartInput.Mask = "{number:1-9999}";
			PageRangeStartInput.ValueType = typeof(int);
			PageRangeStartInput.Value = _pageInfo.PageStart;
			PageRangeStartInput.ValueChanged += (a, b) => { _pageInfo.PageStart = PageRangeStartInput.Value as int?; };
			PageRangeEndInput.Mask = "{number:1-9999}";
			PageRangeEndInput.ValueType = typeof(int);
			PageRangeEndInput.Value = _pageInfo.PageEnd;
			PageRangeEndInput.ValueChanged += (a, b) => { _pageInfo.PageEnd = PageRangeEndInput.Value as int?; };

			PageSizeComboEditor.DisplayMemberPath = "DisplayText";
			// The page size list comes from the printer's capabilities, so it must be filled after
			// _printQueue is settled above.
			this.UpdatePageSizeCombo();
			PageSizeComboEditor.SelectionChanged += NonReentrant.Get<SelectionChangedEventArgs>(PageSizeComboEditorSelectionChanged, _eventBlock);

			this.UpdatePageOrientationRadio();
			PageOrientationVRadioButton.Checked += NonReentrant.GetRouted(PageOrientationRadioButtonChecked, _eventBlock);
			PageOrientationHRadioButton.Checked += NonReentrant.GetRouted(PageOrientationRadioButtonChecked, _eventBlock);

			MarginMenuButton.SetMenuCreator(CreateMarginMenu);
			this.UpdatePageMargin();
			FactorMenuButton.SetMenuCreator(CreateFactorMenu);
			this.UpdateFactor();
			this.UpdateConditionalFormat();
			ApplyFormatCheckBox.Checked += NonReentrant.GetRouted(ApplyFormatCheckBoxChanged, _eventBlock);
			ApplyFormatCheckBox.Unchecked += NonReentrant.GetRouted(ApplyFormatCheckBoxChanged, _eventBlock);

			ProgressControl.Visibility = Visibility.Collapsed;

			var printSetting = AppData.GetUserProfile().Print;
			if (printSetting != null)
			{
				PrinterSettingCheckBox.IsChecked = printSetting.IsOpenPrinterSetting;
				if (printSetting.WindowLayout is { } windowLayout)
				{
					LayoutKeeper.SetWindowLayoutContent(this, windowLayout, true);
				}
			}

			Loaded += WindowLoaded;
			Closing += WindowClosing;
			OkButton.Click += OkButtonClick;
		}

		private void WindowLoaded(object sender, RoutedEventArgs e)
		{
			Loaded -= WindowLoaded;

			var action = new Action(() =>
			{
				// The grid and report are created once and reused by every later preview and by
				// the final print.
				_dataGrid = _recordListPane.GetPrintingDataGrid(_dataGridParam);
				SetupDataGrid(_dataGrid);
				ProgressControl.Report = _report = CreateReport(_dataGrid);
				this.UpdatePreview();
			});
			// Deferred at Loaded priority, so grid creation runs after the window's own load
			// handling.
			Dispatcher.BeginInvoke(action, DispatcherPriority.Loaded);
		}

		private static Report CreateReport(XamDataGrid dataGrid)
		{
			var report = new Report();
			var reportSection = new EmbeddedVisualReportSection(dataGrid);
			report.Sections.Add(reportSection);
			report.ReportSettings.RepeatType = RepeatType.PageBreak;
			return report;
		}

		private static void SetupDataGrid(XamDataGrid dataGrid)
		{
			var setting = dataGrid.FieldLayoutSettings;

			// Built on any existing DataRecordCellArea style so its setters are kept, and only the
			// foreground is forced to black for printing.
			var style = new Style(typeof(DataRecordCellArea));
			if (dataGrid.TryFindResource(typeof(DataRecordCellArea)) is Style baseStyle)
			{
				style.BasedOn = baseStyle;
			}
			style.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.Black));
			setting.DataRecordCellAreaStyle = style;

			var reportView = new TabularReportView();
			dataGrid.ReportView = reportView;
		}

		private void UpdateControls()
		{
			using (_eventBlock.Guard())
			{
				var items = PrinterComboEditor.ItemsSource.OfType<ComboEditorItem<PrintQueue>>();
				PrinterComboEditor.SelectedItem = items.FirstOrDefault(item => item.Value.FullName == _printQueue?.FullName);
				CopyCountInput.Value = _pageInfo.CopyCount;
				PageRangeStartInput.Value = _pageInfo.PageStart;
				PageRangeEndInput.Value = _pageInfo.PageEnd;
				this.UpdatePageSizeCombo();
				this.UpdatePageOrientationRadio();
				this.UpdatePageMargin();
				this.UpdateFactor();
				this.UpdateConditionalFormat();
			}
		}

		private void UpdatePreview()
		{
			// A preview is already generating. It is cancelled, and the retry flag is set after
			// CancelPreview, because CancelPreview clears that flag. The running loop then
			// generates again with the new settings.
			if (_previewing)
			{
				this.CancelPreview();
				_retryPreview = true;
				return;
			}
			_previewing = true;

			var action = new Action(async () =>
			{
				// The inner loop regenerates at once if a request arrived during GeneratePreview.
				// The outer loop re-checks after the 100 ms pause, catching requests made while
				// the progress control was hidden.
				do
				{
					ProgressControl.Visibility = Visibility.Visible;
					do
					{
						_retryPreview = false;
						SetupReportSettings(_report, false);
						ReportPreview.GeneratePreview(_report, false, false);
					} while (_retryPreview);
					ProgressControl.Visibility = Visibility.Collapsed;
					await Task.Delay(100);
				} while (_retryPreview);
				_previewing = false;
			});
			Dispatcher.BeginInvoke(action, DispatcherPriority.Loaded);
		}

		private void CancelPreview()
		{
			_retryPreview = false;
			// Runs the report progress control's cancel command against ProgressControl, which
			// stops the GeneratePreview in progress.
			ReportProgressControl.CancelCommand.Execute(null, ProgressControl);
		}

		private async Task CancelPreviewAndWait()
		{
			this.CancelPreview();
			// Polls every 10 ms until UpdatePreview's loop clears _previewing. It returns at once
			// when no preview is running.
			while (_previewing)
			{
				await Task.Delay(10);
			}
		}
		
		private void SetupReportSettings(Report report, bool setPageRange)
		{
			if (_printQueue != null)
			{
				// The queue gets a clone, so later edits to _pageInfo.PrintTicket do not reach the
				// queue until this runs again.
				_printQueue.UserPrintTicket = _pageInfo.PrintTicket?.Clone();
			}
			report.ReportSettings.PrintQueue = _printQueue;
			// A preview always passes PageRange(1, 0); the user's range is applied only when
			// printing.
			report.ReportSettings.PageRange = setPageRange ? _pageInfo.PageRange : new PageRange(1, 0);
			report.ReportSettings.Margin = _pageInfo.GetPrinterMargin(_printQueue);

			_dataGridParam.FormattingConverter.IsEmpty = !_pageInfo.ApplyConditionalFormat;

			var factor = _pageInfo.Factor;
			// Removes any scale style left by an earlier call, so factors do not pile up.
			// Pagination defaults to Mosaic and changes to Scale only for WidthOnePage.
			_dataGrid.Resources.Remove(typeof(RecordListControl));
			report.ReportSettings.HorizontalPaginationMode = HorizontalPaginationMode.Mosaic;
			switch (factor.FactorType)
			{
				case PageFactor.Type.Factor:
					ControlUtility.AddStyle<RecordListControl>(_dataGrid, controlStyle =>
					{
						// A factor of 0.8 gives ScaleTransform(0.8, 0.8) as a layout transform, so
						// the grid is laid out at 80% and more columns fit on each page.
						var scale = new System.Windows.Media.ScaleTransform(factor.Factor, factor.Factor);
						controlStyle.Setters.Add(new Setter(FrameworkElement.LayoutTransformProperty, scale));
					});
					break;
				case PageFactor.Type.WidthOnePage:
					report.ReportSettings.HorizontalPaginationMode = HorizontalPaginationMode.Scale;
					break;
			}
		}

		private void PrinterComboEditorSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var printQueue = (PrinterComboEditor.SelectedItem as ComboEditorItem<PrintQueue>)?.Value;
			this.SetPrintQueue(printQueue);
			this.UpdatePageSizeCombo();
			this.UpdatePreview();
		}

		private void PageSizeComboEditorSelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			var size = (PageSizeComboEditor.SelectedItem as PageMediaSizeComboItem)?.PageMediaSize;
			// Both values must be present. The selection is null while UpdatePageSizeCombo clears
			// and refills the list.
			if (_pageInfo.PrintTicket != null && size != null)
			{
				_pageInfo.PrintTicket.PageMediaSize = size;
			}
			this.UpdatePreview();
		}

		private void UpdatePageSizeCombo()
		{
			// The selection and source are cleared first, so a previous printer's sizes never stay
			// selected. With no printer the list stays empty.
			PageSizeComboEditor.SelectedItem = null;
			PageSizeComboEditor.ItemsSource = null;
			if (_printQueue != null)
			{
				var itemSource = _printQueue.GetPrintCapabilities().PageMediaSizeCapability
					.Select(size => new PageMediaSizeComboItem(size))
					.ToArray();
				PageSizeComboEditor.ItemsSource = itemSource;
				// Find may return null when the ticket's size is not among this printer's sizes,
				// leaving nothing selected.
				PageSizeComboEditor.SelectedItem = PageMediaSizeComboItem.Find(itemSource, _pageInfo?.PrintTicket?.PageMediaSize);
			}
		}

		private void UpdatePageOrientationRadio()
		{
			var isPortrait = _pageInfo.IsPortrait;
			_pageInfo.IsPortrait = isPortrait;
			PageOrientationVRadioButton.IsChecked = isPortrait;
			PageOrientationHRadioButton.IsChecked = !isPortrait;
		}

		private void PageOrientationRadioButtonChecked(object sender, RoutedEventArgs e)
		{
			// Both buttons share this handler, so the checked one decides the orientation.
			if (PageOrientationVRadioButton.IsChecked.GetValueOrDefault()) { _pageInfo.IsPortrait = true; }
			if (PageOrientationHRadioButton.IsChecked.GetValueOrDefault()) { _pageInfo.IsPortrait = false; }
			this.UpdatePreview();
		}

		private void ApplyFormatCheckBoxChanged(object sender, RoutedEventArgs e)
		{
			_pageInfo.ApplyConditionalFormat = ApplyFormatCheckBox.IsChecked.GetValueOrDefault();
			this.UpdatePreview();
		}

		private void CreateMarginMenu(ContextMenu menu)
		{
			foreach (var marginDef in PrintPageInfo.MarginDefs)
			{
				MenuData.AddItems(menu,
					MenuData.MenuLeaf(marginDef.Name, () => { SetPageMargin(marginDef); }, null, () => IsPageMargin(marginDef)));
			}
			MenuData.AddItems(menu,
				MenuData.MenuLeaf("その他...", OpenMarginDialog, null, null));
		}

		private void OpenMarginDialog()
		{
			// Opens with the current margin. Cancelling returns early and leaves settings and
			// preview unchanged.
			var window = new PageMarginWindow(_pageInfo.RealMargin) { Owner = this };
			if (!window.ShowDialog().GetValueOrDefault()) { return; }
			_pageInfo.RealMargin = window.GetRealMargin();
			this.UpdatePageMargin();
			this.UpdatePreview();
		}

		private bool IsPageMargin(PageMarginDef marginDef)
		{
			return marginDef.MarginEquals(_pageInfo.RealMargin);
		}

		private void SetPageMargin(PageMarginDef marginDef)
		{
			_pageInfo.RealMargin = marginDef.RealMargin;
			this.UpdatePageMargin();
			this.UpdatePreview();
		}

		private void UpdatePageMargin()
		{
			MarginTextBox.Text = _pageInfo.GetRealMarginText();
		}

		private void CreateFactorMenu(ContextMenu menu)
		{
			// Each preset's check mark comes from PageFactor.Equals against the current factor,
			// through FactorEquals.
			AddFactorMenuItem(menu, new PageFactor(1.0), "100％ (拡大・縮小なし)");
			AddFactorMenuItem(menu, new PageFactor(0.8), "80％ (小さい)");
			AddFactorMenuItem(menu, new PageFactor(1.2), "120％ (大きい)");
			AddFactorMenuItem(menu, new PageFactor(PageFactor.Type.WidthOnePage), "横幅を 1 ページに収める");
			MenuData.AddItems(menu,
				MenuData.MenuLeaf("その他...", OpenFactorDialog, null, null));
		}

		private void OpenFactorDialog()
		{
			var window = new PageFactorWindow(_uiGlobal, _pageInfo.Factor) { Owner = this };
			if (!window.ShowDialog().GetValueOrDefault()) { return; }
			_pageInfo.Factor = window.GetFactor();
			this.UpdateFactor();
			this.UpdatePreview();
		}

		private void AddFactorMenuItem(ContextMenu menu, PageFactor factor, String text)
		{
			MenuData.AddItems(menu,
				MenuData.MenuLeaf(text, () => { SetFactor(factor); }, null, () => FactorEquals(factor)));
		}

		private bool FactorEquals(PageFactor factor)
		{
			return factor.Equals(_pageInfo.Factor);
		}

		private void SetFactor(PageFactor factor)
		{
			_pageInfo.Factor = factor;
			this.UpdateFactor();
			this.UpdatePreview();
		}

		private void UpdateFactor()
		{
			FactorTextBox.Text = _pageInfo.Factor?.ToString() ?? String.Empty;
		}

		private void UpdateConditionalFormat()
		{
			ApplyFormatCheckBox.IsChecked = _pageInfo.ApplyConditionalFormat;
		}

		private async void WindowClosing(object sender, CancelEventArgs args)
		{
			// A preview is still running, so this close is cancelled. After the preview stops,
			// Close is issued again through the dispatcher; that second pass finds _previewing
			// false and saves the profile.
			if (_previewing)
			{
				args.Cancel = true;
				await this.CancelPreviewAndWait();
				await Dispatcher.BeginInvoke(new Action(Close));
				return;
			}
			// The callback serializes the print settings to JSON before and after changing them,
			// and returns whether they differ.
			AppData.UpdateUserProfile(profile =>
			{
				var printSetting = profile.Print;
				if (printSetting == null) { profile.Print = printSetting = new PrintSetting(); }
				var oldPrint = UtilitiesLib.Basic.JsonUtility.StringSerialize(printSetting);
				printSetting.IsOpenPrinterSetting = PrinterSettingCheckBox.IsChecked.GetValueOrDefault();
				printSetting.WindowLayout = LayoutKeeper.GetWindowLayoutContent(this);
				var newPrint = UtilitiesLib.Basic.JsonUtility.StringSerialize(printSetting);
				return oldPrint != newPrint;
			});
		}

		private async void OkButtonClick(object sender, RoutedEventArgs e)
		{
			if (_printQueue == null)
			{
				_uiGlobal.ShowMessage("プリンタを指定してください。", "印刷");
				return;
			}

			// Rejects a range whose start page is after its end page.
			var pageRange = _pageInfo.GetRealPageRange();
			if (pageRange.PageFrom > pageRange.PageTo)
			{
				_uiGlobal.ShowMessage("ページ指定が不正です。", "印刷");
				return;
			}

			// The preview must be fully stopped before the shared report is reconfigured for
			// printing.
			await this.CancelPreviewAndWait();
			if (PrinterSettingCheckBox.IsChecked.GetValueOrDefault() && !this.ShowPrintDialog()) { return; }

			// The window is hidden, and a short delay lets that take effect before the modal
			// progress window opens.
			this.Visibility = Visibility.Hidden;
			await Task.Delay(10);

			// Detaches the report from the preview progress control before it is handed to the
			// print progress window.
			ProgressControl.Report = null;
			this.SetupReportSettings(_report, true);
			var window = new PrintProgressWindow(_report) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
			window.ShowDialog();

			Close();
		}

		private bool ShowPrintDialog()
		{
			var oldPrintTicket = _pageInfo.PrintTicket;
			var printDialog = new PrintDialog
			{
				PrintQueue = _printQueue,
				PrintTicket = oldPrintTicket,
				UserPageRangeEnabled = true,
			};
			if (!_pageInfo.IsPageRangeAll)
			{
				printDialog.PageRangeSelection = PageRangeSelection.UserPages;
				printDialog.PageRange = _pageInfo.GetRealPageRange();
			}
			var result = printDialog.ShowDialog();
			// The new queue, ticket and page range are adopted only when the dialog returns a
			// different PrintTicket instance.
			if (ReferenceEquals(oldPrintTicket, printDialog.PrintTicket) == false)
			{
				this.SetPrintQueue(printDialog.PrintQueue);
				_pageInfo.PrintTicket = printDialog.PrintTicket;
				switch (printDialog.PageRangeSelection)
				{
					case PageRangeSelection.AllPages:
					{
						_pageInfo.PageStart = null;
						_pageInfo.PageEnd = null;
					}
						break;
					case PageRangeSelection.UserPages:
					{
						_pageInfo.PageStart = printDialog.PageRange.PageFrom;
						_pageInfo.PageEnd = printDialog.PageRange.PageTo;
					}
						break;
					// These selections leave the stored page range unchanged.
					case PageRangeSelection.CurrentPage:
					case PageRangeSelection.SelectedPages:
						break;
				}
				this.UpdateControls();
				// If the dialog was cancelled after its settings changed, no print follows, so the
				// preview is refreshed to match.
				if (!result.GetValueOrDefault()) { this.UpdatePreview(); }
			}
			return result.GetValueOrDefault();
		}

		private void SetPrintQueue(PrintQueue printQueue)
		{
			_printQueue = printQueue;
			// Keeps the field, the page info and PrintManager pointing at the same queue.
			_pageInfo.SetInfo(printQueue);
			PrintManager.SetPrintQueue(printQueue);
		}
	}
}
