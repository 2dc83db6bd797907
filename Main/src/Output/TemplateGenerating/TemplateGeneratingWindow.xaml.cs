/*
 * Hosts a content pane inside a step of the template wizard, and the shared context decides which
 * window comes next. The pane builds a workbook and its mapping data. Next asks the pane whether
 * it is done, stores both results in the context, then opens the mapping window or the output
 * preview depending on the edit checkbox. Back is handed to the context, and Cancel just closes
 * the window.
 */
using Aspose.Cells;
using Main.Output.Mapping;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Main.Output.TemplateGenerating {
	/// <summary>TemplateGeneratingWindow.xaml の相互作用ロジック</summary>
	public partial class TemplateGeneratingWindow : Window {

		private readonly TemplateOperatingContext _context;
		private readonly IGeneratingContentPane _contentPane;

		/// <summary>
		/// An unchecked or indeterminate checkbox both count as false.
		/// </summary>
		public bool ShouldEditLayout => this.EditTemplateCheckBox.IsChecked.GetValueOrDefault();

		public TemplateGeneratingWindow(TemplateOperatingContext context, IGeneratingContentPane contentPane) {
			this.InitializeComponent();

			this._context = context;
			this._contentPane = contentPane;

			this.Title = contentPane.Title + " - " + this.Title;
			this.ContentGrid.Children.Add((UIElement)contentPane);

			this.BackButton.Click += (a, b) => this._context.Back();

			this.NextButton.Click += this.NextButtonClick;
			this.CancelButton.Click += (a, b) => this.Close();

			contentPane.WindowCreated(this);
		}
		
		private void NextButtonClick(object sender, RoutedEventArgs e) {
			// While the pane reports it is not done, the window stays open and the context keeps
			// its previous template data.
			if (!this._contentPane.Done()) return;
			
			var workbook = this._contentPane.ResultWorkbook;
			var md = this._contentPane.ResultMappingData;
			this._context.SetTemplateData(new WorkbookData(workbook, false), md);

			if (this.EditTemplateCheckBox.IsChecked.GetValueOrDefault()) {
				this._context.OpenMappingWindow();
			} else {
				this._context.OpenOutputPreviewWindow(null);
			}
		}

	}
}
