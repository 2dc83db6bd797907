/*
 * Dialog that edits one conditional-formatting entry of a table: its enabled flag, its target (a
 * cell field or a record band, optionally applied to lower layers), its condition and its cell
 * format. The constructor fills the field and band combos, gives the condition pane callbacks that
 * report the current target band and field, loads the entry from the ConditionViewRecord into the
 * controls, and only then attaches change handlers. On OK, the controls are turned into a new
 * table item under the database access lock and written back to the record; an
 * InvalidOperationException instead keeps the dialog open and shows its message.
 * ConditionViewRecord is the list-row view model that holds the entry and its display texts.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using DataStructure;
using Infragistics.Controls.Editors;
using Infragistics.Controls.Menus;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using Infragistics.Windows.Helpers;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.ConditionalFormatting;
using UiSupporting.ConditionFormula;
using UiSupporting.Mvvm;
using UiSupporting.UiUtilities;

namespace Main.ConditionalFormatting {
	/// <summary>
	/// ConditionEditWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class ConditionEditWindow : Window {
		private readonly UiGlobal				_uiGlobal;
		private readonly ITable					_table;
		private readonly ConditionViewRecord	_viewRecord;
		private readonly FormatControlSet		_formatControlSet;

		/// <summary>
		/// Filled once by SetFixedComboItems and used as the ItemsSource of the two combos.
		/// </summary>
		private readonly List<ComboEditorItem<FieldId>> _fieldComboItemList		= new List<ComboEditorItem<FieldId>>();
		private readonly List<ComboEditorItem<BandId>>	_bandComboItemList		= new List<ComboEditorItem<BandId>>();

		/// <summary>
		/// Shared by the wrapped radio-button Checked handlers and by the Guard calls in the combo
		/// selection handlers.
		/// </summary>
		private readonly NonReentrantBlock				_radioButtonBlock		= new NonReentrantBlock();

		public ConditionEditWindow(UiGlobal uiGlobal, ITable table, ConditionViewRecord viewRecord) {
			InitializeComponent();
			_uiGlobal								= uiGlobal;
			_table									= table;
			_viewRecord								= viewRecord;
			Title									= table.Name + " - " + Title;

			TargetFieldComboEditor.SetupSelectComboEditor();
			TargetBandComboEditor.SetupSelectComboEditor();
			SetFixedComboItems();
			// The pane receives methods rather than values, so it can ask for the current target
			// band and selected field whenever it refreshes.
			ConditionFormulaPane.Setup(uiGlobal, table, GetTargetBandId, GetSelectedFieldId);
			_formatControlSet						=
				new FormatControlSet(
					FormatTexBlock,
					FormatFontCheckBox, FormatFontBoldCheckBox, FormatFontItalicCheckBox,
					FormatForegroundCheckBox,	FormatForegroundColorPicker,
					FormatBackgroundCheckBox,	FormatBackgroundColorPicker);

			// Runs before any handler below is attached, so loading selections and check states
			// neither flips the radio buttons nor refreshes the condition pane.
			DataToControls(viewRecord);

			TargetCellRadioButton.Checked			+= NonReentrant.GetRouted(TargetRadioButtonChecked, _radioButtonBlock);
			TargetRecordRadioButton.Checked			+= NonReentrant.GetRouted(TargetRadioButtonChecked, _radioButtonBlock);
			TargetFieldComboEditor.SelectionChanged	+= TargetFieldComboEditorSelectionChanged;
			TargetBandComboEditor.SelectionChanged	+= TargetBandComboEditorSelectionChanged;
			_formatControlSet.StartEvents();
			OkButton.Click							+= OkButtonClick;
		}
		private DataStructure.IDatabase Db => _table.Db;
		private void SetFixedComboItems() {
			// The item lists are read from the table's root band while the access lock is held;
			// the lock is released at the end of the method.
			using var _ = Db.BeginAccessLock();
			ComboUtility.GetFieldComboItems(_fieldComboItemList, _table.GetRootBand());
			TargetFieldComboEditor.ItemsSource		= _fieldComboItemList;
			ComboUtility.GetBandComboItems(_bandComboItemList, _table.GetRootBand());
			TargetBandComboEditor.ItemsSource		= _bandComboItemList;
		}
		/// <summary>
		/// A null table item means a new entry: enabled, targeting cells, no field or band
		/// selected, not applied to lower layers, and a condition and format built from null.
		/// </summary>
		private void DataToControls(ConditionViewRecord viewRecord) {
			using var _ = Db.BeginAccessLock();
			var tableItem							= viewRecord.GetTableItem();
			EnableCheckBox.IsChecked				= tableItem?.IsEnabled ?? true;
			TargetCellRadioButton.IsChecked			= tableItem?.IsCellTarget ?? true;
			TargetFieldComboEditor.SelectedItem		= FindItem(TargetFieldComboEditor, tableItem?.FieldId);
			TargetRecordRadioButton.IsChecked		= tableItem?.IsCellTarget == false;
			TargetBandComboEditor.SelectedItem		= FindItem(TargetBandComboEditor, tableItem?.BandId);
			TargetApplyToLowerLayerCheckBox.IsChecked = tableItem?.ApplyToLowerLayer ?? false;

			ConditionFormulaPane.DataToControls(tableItem?.Condition);
			_formatControlSet.SetFormat(tableItem?.Format);
		}
		/// <summary>
		/// Throws InvalidOperationException when the format has nothing set, which OkButtonClick
		/// shows as a message. A record target stores FieldId.Empty, and so does a cell target with
		/// no field chosen; in that case the band also falls back to the root band.
		/// </summary>
		private ConditionalFormattingTableItem GetFormattingTableItem() {
			ConditionBundle?	condition		= ConditionFormulaPane.GetCondition();
			CellFormat?			format			= _formatControlSet.GetFormat();
			if (format?.HasFormat != true) {
				throw new InvalidOperationException("書式を指定して下さい。");
			}
			BandId			targetBandId		= GetTargetBandId();
			var tableItem							=
				new ConditionalFormattingTableItem {
					IsEnabled			= EnableCheckBox.IsChecked == true,
					BandId				= targetBandId,
					ApplyToLowerLayer	= TargetApplyToLowerLayerCheckBox.IsChecked == true,
					FieldId				= (TargetCellRadioButton.IsChecked != true) ? FieldId.Empty 
											: (TargetFieldComboEditor.SelectedValue as FieldId?) ?? FieldId.Empty,
					Condition			= condition,
					Format				= format
				};

			return tableItem;
		}
		private static object? FindItem<T>(XamComboEditor comboEditor, T? value) where T : struct {
			return ComboEditorItem<T>.FindItem(comboEditor, value);
		}
		/// <summary>
		/// Resolves the band from whichever radio button is ticked: for a cell target, the selected
		/// FieldId is looked up and its band taken; for a record target, the selected BandId is
		/// used. If no button is ticked, nothing is selected, or the field cannot be found, the
		/// root band id is returned; for example, a cell target with an empty field combo yields
		/// the root band.
		/// </summary>
		private BandId GetTargetBandId() {
			object?		band	=
				(TargetCellRadioButton.IsChecked == true)
					? TargetFieldComboEditor.SelectedValue
					: (TargetRecordRadioButton.IsChecked == true)
						? TargetBandComboEditor.SelectedValue
						: null;
			BandId?		bandId	=
				(band is FieldId fieldId)			? (_table.GetField(fieldId)?.Band)?.Id
				: (band is BandId bandIdValue)		? bandIdValue
				: null;
			return bandId ?? _table.GetRootBandId();
		}
		/// <summary>
		/// Null unless the cell target is ticked and a field is selected.
		/// </summary>
		private FieldId? GetSelectedFieldId() {
			return (TargetCellRadioButton.IsChecked == true)
					? TargetFieldComboEditor.SelectedValue as FieldId?
					: null;
		}

		private void TargetRadioButtonChecked(object sender, RoutedEventArgs e) {
			ConditionFormulaPane.UpdateControls();
		}
		/// <summary>
		/// Choosing a field implies a cell target, so the cell radio button is ticked while the
		/// guard is held, and the pane is refreshed here with the chosen field.
		/// </summary>
		private void TargetFieldComboEditorSelectionChanged(object sender, Infragistics.Controls.Editors.SelectionChangedEventArgs e) {
			using var _ = _radioButtonBlock.Guard();
			TargetCellRadioButton.IsChecked			= true;
			var fieldId			= TargetFieldComboEditor.SelectedValue as FieldId?;
			ConditionFormulaPane.UpdateControls(fieldId);
		}
		/// <summary>
		/// Works like the field handler, but choosing a band ticks the record target.
		/// </summary>
		private void TargetBandComboEditorSelectionChanged(object sender, Infragistics.Controls.Editors.SelectionChangedEventArgs e) {
			using var _ = _radioButtonBlock.Guard();
			TargetRecordRadioButton.IsChecked		= true;
			ConditionFormulaPane.UpdateControls();
		}

		// OK ボタンがクリックされた.
		private void OkButtonClick(object sender, RoutedEventArgs e) {
			// The lock spans both reading the controls and writing the item into the view record.
			// Any InvalidOperationException raised in this block, including the missing-format
			// check, is shown to the user, and the dialog stays open without a DialogResult.
			try {
				using var _ = Db.BeginAccessLock();
				var	tableItem	= GetFormattingTableItem();
				_viewRecord.SetTableItem(_table, tableItem);
			} catch (InvalidOperationException ioe) {
				_uiGlobal.ShowMessage(ioe.Message, null, MessageBoxButton.OK);
				return;
			}

			DialogResult				= true;
			Close();
		}
	}

	/// <summary>
	/// 条件付書式リストに表示する条件レコードを表すクラス。
	/// </summary>
	public class ConditionViewRecord : AbstractViewModel, IFormatViewRecord {
		[DisplayName("有効")]
		public bool IsEnabled { get; private set; }
		[DisplayName("適用先")]
		public string Target { get; private set; } = null!;
		[DisplayName("条件")]
		public string Condition { get; private set; } = null!;
		[DisplayName("書式")]
		public string Format => _formatViewModel!.Format;
		public FontWeight FormatFontWeight => _formatViewModel!.FormatFontWeight;
		public FontStyle FormatFontStyle => _formatViewModel!.FormatFontStyle;
		public Brush? FormatForeground => _formatViewModel!.FormatForeground;
		public Style? FormatForegroundStyle => _formatViewModel!.FormatForegroundStyle;
		public Brush? FormatBackground => _formatViewModel!.FormatBackground;

		private ConditionalFormattingTableItem? _tableItem;
		private FormatViewModel? _formatViewModel;

		public ConditionViewRecord(ITable table, ConditionalFormattingTableItem tableItem) {
			SetTableItem(table, tableItem);
		}
		internal ConditionalFormattingTableItem? GetTableItem() => _tableItem;

		/// <summary>
		/// Changes only the enabled flag, on both the stored item and the row, without recomputing
		/// the other texts.
		/// </summary>
		internal void SetEnabled(bool isEnabled) {
			if (_tableItem != null) {
				_tableItem.IsEnabled	= isEnabled;
			}
			IsEnabled					= isEnabled;
			OnPropertyChanged(nameof(IsEnabled));
		}
		/// <summary>
		/// A null item resets the row to disabled, with empty target and condition texts and a
		/// format view model built from null. The texts are computed under the table's access lock,
		/// and every displayed property is announced afterwards so that bound list cells refresh.
		/// </summary>
		internal void SetTableItem(ITable table, ConditionalFormattingTableItem? tableItem) {
			_tableItem					= tableItem;
			if (tableItem == null) {
				IsEnabled				= false;
				Target					= Condition = "";
			} else {
				using var _				= table.Db.BeginAccessLock();
				IsEnabled				= tableItem.IsEnabled;
				Target					= tableItem.GetTargetText(table);
				Condition				= tableItem.GetConditionText(table);
			}
			_formatViewModel			= new FormatViewModel(tableItem?.Format);
			OnPropertyChanged(nameof(IsEnabled));
			OnPropertyChanged(nameof(Target));
			OnPropertyChanged(nameof(Condition));
			OnPropertyChanged(nameof(Format));
			OnPropertyChanged(nameof(FormatFontWeight));
			OnPropertyChanged(nameof(FormatFontStyle));
			OnPropertyChanged(nameof(FormatForeground));
			OnPropertyChanged(nameof(FormatForegroundStyle));
			OnPropertyChanged(nameof(FormatBackground));
		}
	}
}
