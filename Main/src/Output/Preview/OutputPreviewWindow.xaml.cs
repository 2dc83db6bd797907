using System;
using System.Collections.Generic;
using System.Windows;
using DataStructure;
using JetBrains.Annotations;
using Main.Output.Starting;

namespace Main.Output.Preview {
	/// <summary>
	/// 出力のプレビュー。テンプレートに対象のレコードを出力した結果を 1 レコード (ラベルは 1 シート) ずつ表示する。
	/// <para>テンプレートの作成・編集では、ここから名前の設定へ進む。</para>
	/// </summary>
	public partial class OutputPreviewWindow : Window {
		private readonly TemplateOperatingContext _context;
		private readonly OutputPreviewOption _option;
		private readonly CellDataExtractor _extractor;
		private readonly IList<IRootRecord> _records;
		private ExtractorResult _result;

		private IDatabase Db => _context.Table.Db;

		private MappingType MappingType => _context.TemplateMappingData.MappingType;

		/// <summary>
		/// With no option, each access builds a new LabelArgs with default values, so the count and
		/// the extraction both use the defaults.
		/// </summary>
		private CellDataExtractor.LabelArgs LabelArgs => _option?.LabelArgs ?? new CellDataExtractor.LabelArgs();

		public OutputPreviewWindow(TemplateOperatingContext context, [CanBeNull] OutputPreviewOption option) {
			this.InitializeComponent();

			_context = context;
			_option = option;

			int count;
			// The extractor, the records and the count are all taken under one lock, so the count
			// matches the record list that UpdatePreview indexes.
			using (Db.BeginAccessLock()) {
				_extractor = new CellDataExtractor(context.TemplateWorkbook, context.TemplateMappingData, context.Table, context.TemplateName);
				_records = context.GetTargetRecords();
				// For labels, the indicator counts sheets, not records, so the index passed to
				// ExtractLabelRecords is a sheet index.
				count = MappingType == MappingType.Label
					? _extractor.GetLabelSheetCount(_records.Count, LabelArgs)
					: _records.Count;
			}

			// Only the template chain (add, edit) goes on to naming; a plain preview just closes.
			bool isEditing = context.Mode == TemplateOperatingContext.ActionMode.Add || context.Mode == TemplateOperatingContext.ActionMode.Edit;
			BackButton.Visibility = isEditing ? Visibility.Visible : Visibility.Collapsed;
			NextButton.Visibility = isEditing ? Visibility.Visible : Visibility.Collapsed;
			BackButton.Click += (a, b) => _context.Back();
			NextButton.Click += (a, b) => _context.OpenTemplateNamingWindow(MappingType);
			CloseButton.Click += (a, b) => this.Close();

			RecordIndicator.IndexChanged += (a, b) => this.UpdatePreview();
			RecordIndicator.Setup(MappingType, count);
			// The last shown result is disposed only when the window closes.
			this.Closed += (a, b) => _result?.Dispose();
		}

		private void UpdatePreview() {
			// The viewer is detached before the old result is disposed, because its document comes
			// from that result.
			PreviewViewer.Document = null;
			_result?.Dispose();
			_result = null;

			int index = RecordIndicator.Index;
			// A negative index leaves the viewer empty, with no extraction.
			if (index < 0) return;

			using (Db.BeginAccessLock()) {
				_result = MappingType == MappingType.Label
					? _extractor.ExtractLabelRecords(_records, index, LabelArgs)
					: _extractor.ExtractFormRecord(_records[index], _extractor.GetContextInfo(index, _records.Count));
			}
			// The shift is applied whenever an option was passed. For non-printer output both
			// offsets stay at their default of zero.
			if (_option != null) {
				RecordOutputRunner.ShiftPrintPosition(_result, _option.BasePositionX, _option.BasePositionY);
			}
			PreviewViewer.Document = _result.GetPreviewDocument();
		}
	}
}
