/*
 * Edits a condition in one of three modes: none, a simple "field, comparison, value" test, or a
 * free calculation formula. It then turns the choice into a ConditionBundle. Setup must run before
 * any other member, because Db, the field list and every handler depend on the table and band
 * function it stores. Whenever a simple-mode input changes, a saving formula is rebuilt with
 * FormulaMaker and parsed into _calculationPack, and the formula text box shows the result.
 * GetCondition later reads _calculationPack together with the simple inputs. _radioButtonBlock is
 * shared by the simple radio button's Checked handler, the selection handlers and the code-driven
 * updates in DataToControls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using CommonData;
using DataStructure;
using DataStructure.Calculation;
using Infragistics.Controls.Editors;
using JetBrains.Annotations;
using Main.FieldDefinition.Calculation;
using UiSupporting;
using UiSupporting.ComboEditor;
using UiSupporting.ConditionFormula;
using UiSupporting.UiUtilities;

namespace Main.ConditionFormula {
	public partial class ConditionFormulaPane {
		/// <summary>
		/// Registered with a change callback. A null value hides the "no condition" radio button,
		/// and any string shows it with that text. DataToControls only picks no-condition while
		/// this is non-null.
		/// </summary>
		public static readonly DependencyProperty NoConditionItemNameProperty = DependencyProperty.Register(
				"NoConditionItemName",
				typeof (string),
				typeof (ConditionFormulaPane),
				new PropertyMetadata(OnNoConditionItemNameChanged)
		);

		private UiGlobal _uiGlobal;
		private ITable _table;
		/// <summary>
		/// Reads through _table, so it throws if used before Setup.
		/// </summary>
		private IDatabase Db => _table.Db;
		/// <summary>
		/// Called each time the target band is needed instead of being cached, so a caller can
		/// switch bands and then call UpdateControls.
		/// </summary>
		private Func<BandId> _getTargetBandIdFunc;
		private Func<FieldId? > _getDefaultSelectionFieldIdFunc;
		/// <summary>
		/// Holds the last formula that parsed without error against the band. It is null when the
		/// text box is empty, and GetCondition refuses to build a bundle in that case.
		/// </summary>
		private CalculationPack _calculationPack;

		public string NoConditionItemName {
			get => (string)GetValue(NoConditionItemNameProperty);
			set => SetValue(NoConditionItemNameProperty, value);
		}

		private static void OnNoConditionItemNameChanged(DependencyObject obj, DependencyPropertyChangedEventArgs args) {
			var ctrl = (ConditionFormulaPane)obj;
			// The pattern fails for null, so clearing the property collapses the button.
			if (!(args.NewValue is string name)) {
				ctrl.ConditionNoRadioButton.Visibility = Visibility.Collapsed;
				return;
			}
			ctrl.ConditionNoRadioButton.Content = name;
			ctrl.ConditionNoRadioButton.Visibility = Visibility.Visible;
		}

		/// <summary>
		/// Static arrays shared by every pane. Text and link fields offer only equality tests.
		/// </summary>
		private static readonly ComboEditorItem<SimpleConditionCompareType>[] StringCompareComboItems = CreateCompareComboItems(
				SimpleConditionCompareType.Equals,
				SimpleConditionCompareType.NotEquals
		);

		private static readonly ComboEditorItem<SimpleConditionCompareType>[] NumberCompareComboItems = CreateCompareComboItems(
				SimpleConditionCompareType.Equals,
				SimpleConditionCompareType.NotEquals,
				SimpleConditionCompareType.GreaterThan,
				SimpleConditionCompareType.LessThan,
				SimpleConditionCompareType.GreaterEqual,
				SimpleConditionCompareType.LessEqual
		);

		private static readonly ComboEditorItem<SimpleConditionCompareType>[] DateCompareComboItems = CreateCompareComboItems(
				SimpleConditionCompareType.Equals,
				SimpleConditionCompareType.NotEquals,
				SimpleConditionCompareType.LaterThan,
				SimpleConditionCompareType.EarlierThan,
				SimpleConditionCompareType.LaterEqual,
				SimpleConditionCompareType.EarlierEqual
		);

		private static readonly ComboEditorItem<SimpleConditionCompareType>[] LinkCompareComboItems = CreateCompareComboItems(
				SimpleConditionCompareType.Equals,
				SimpleConditionCompareType.NotEquals
		);

		/// <summary>
		/// Filled once in Setup with fields from the root band down, then narrowed per band by
		/// FilterFieldComboItems. Its items are reused as the same instances, which the reference
		/// Equals checks below rely on.
		/// </summary>
		private readonly List<ComboEditorItem<FieldId>> _fieldComboItemList = new List<ComboEditorItem<FieldId>>();
		private readonly NonReentrantBlock _radioButtonBlock = new NonReentrantBlock();

		public ConditionFormulaPane() {
			InitializeComponent();

			ConditionNoRadioButton.SetupCheckBox();
			ConditionSimpleRadioButton.SetupCheckBox();
			ConditionCalculationRadioButton.SetupCheckBox();

			ConditionFieldComboEditor.SetupSelectComboEditor();
			ConditionCompareComboEditor.SetupSelectComboEditor();
		}

		/// <summary>
		/// Stores the callbacks before building items and wiring handlers, since all of them read
		/// _table and the band function. A null default-selection function is allowed.
		/// </summary>
		public void Setup(
				UiGlobal uiGlobal,
				ITable table,
				Func<BandId> getTargetBandIdFunc,
				Func<FieldId? > getDefaultSelectionFieldIdFunc = null,
				bool showBandNameInCombo = true
		) {
			_uiGlobal = uiGlobal;
			_table = table;
			_getTargetBandIdFunc = getTargetBandIdFunc;
			_getDefaultSelectionFieldIdFunc = getDefaultSelectionFieldIdFunc;

			CreateAllComboItems(showBandNameInCombo);

			ConditionFieldValueInput.Setup(uiGlobal);

			ConditionSimpleRadioButton.Checked += NonReentrant.GetRouted(ConditionSimpleRadioButtonChecked, _radioButtonBlock);
			ConditionFieldComboEditor.SelectionChanged += ConditionFieldComboEditorSelectionChanged;
			// A value change and a compare change both go through SimpleConditionChanged, which
			// switches the pane into simple mode.
			ConditionFieldValueInput.ValueChanged += (a, b) => SimpleConditionChanged();
			ConditionCompareComboEditor.SelectionChanged += (a, b) => SimpleConditionChanged();
			CalculationFormulaDetailButton.Click += CalculationFormulaDetailButtonClick;
		}

		private BandId GetTargetBandId() {
			return _getTargetBandIdFunc();
		}

		private FieldId? GetDefaultSelectionFieldId() {
			// With no function this yields null, so field selection falls back to the first listed
			// item.
			return _getDefaultSelectionFieldIdFunc?.Invoke();
		}

		private static ComboEditorItem<SimpleConditionCompareType>[] CreateCompareComboItems(params SimpleConditionCompareType[] types) {
			return types
					.Select(type => new ComboEditorItem<SimpleConditionCompareType>(type, type.GetName()))
					.ToArray();
		}

		private void CreateAllComboItems(bool showBandNameInCombo) {
			using (Db.BeginAccessLock()) {
				if (showBandNameInCombo) {
					ComboUtility.GetFieldComboItems(_fieldComboItemList, _table.GetRootBand(), "");
				} else {
					ComboUtility.GetFieldComboItems(_fieldComboItemList, _table.GetRootBand(), null);
				}
			}
		}

		/// <summary>
		/// Loads a bundle into the controls so that exactly one radio button ends up checked.
		/// Example: a null condition with NoConditionItemName set checks "no condition" and, with
		/// no saving formula, clears the formula box. A null condition without that name checks
		/// simple mode instead, because IsSimple defaults to true. A non-simple bundle checks
		/// calculation mode and shows its own saving formula.
		/// </summary>
		public void DataToControls(ConditionBundle condition) {
			using (_radioButtonBlock.Guard()) {
				var useNoCondition = condition == null && NoConditionItemName != null;
				ConditionNoRadioButton.IsChecked = useNoCondition;

				var useSimpleCondition = !useNoCondition && (condition?.IsSimple ?? true);
				ConditionSimpleRadioButton.IsChecked = useSimpleCondition;

				// The field list is rebuilt for the current band before the bundle's field is
				// looked up in it.
				UpdateConditionFieldComboItems();
				var simpleCondition = condition?.SimpleCondition;
				var fieldId = simpleCondition?.FieldId;
				ConditionFieldComboEditor.SelectedItem = FindItem(ConditionFieldComboEditor, fieldId);

				// The field is read back from the combo, not from the bundle, so the value input
				// and compare list match whatever the combo actually selected.
				var field = GetSimpleConditionField();
				ConditionFieldValueInput.UpdateControl(field);
				ConditionFieldValueInput.SetConditionValue(simpleCondition?.Value);

				UpdateConditionCompare(field);

				var compareType = simpleCondition?.CompareType;
				ConditionCompareComboEditor.SelectedItem = FindItem(ConditionCompareComboEditor, compareType);

				ConditionCalculationRadioButton.IsChecked = !useNoCondition && !useSimpleCondition;

				// In simple mode the formula is regenerated from the controls; otherwise the
				// bundle's saving formula is parsed against the target band.
				if (useSimpleCondition) {
					UpdateFormulaFromSimple();
				} else {
					var savingFormula = condition?.GetSavingFormula();
					var bandId = GetTargetBandId();
					var band = _table.Schema.GetBand(bandId);
					UpdateFormulaTextBox(savingFormula, band);
				}
			}
		}

		[CanBeNull]
		private static object FindItem<T>(XamComboEditor comboEditor, [CanBeNull] T? value) where T : struct {
			return ComboEditorItem<T>.FindItem(comboEditor, value);
		}

		[CanBeNull]
		public ConditionBundle GetCondition() {
			if (ConditionNoRadioButton.IsChecked == true) {
				return null;
			}

			var simpleCondition = GetSimpleCondition();
			if (simpleCondition == null) {
				if (ConditionSimpleRadioButton.IsChecked == true) {
					throw new InvalidOperationException("簡易指定の内容を指定して下さい。");
				}
			}

			if (string.IsNullOrEmpty(_calculationPack?.Formula)) {
				if (ConditionSimpleRadioButton.IsChecked == true) {
					throw new InvalidOperationException("簡易指定の内容が不正です。");
				} else {
					throw new InvalidOperationException("計算式を指定して下さい。");
				}
			}

			var bandId = GetTargetBandId();
			var band = _table.Schema.GetBand(bandId);

			return new ConditionBundle(Db, _calculationPack, simpleCondition, band);
		}

		/// <summary>
		/// For callers after the target band changes: re-filters the fields, optionally selects
		/// fieldId, then regenerates the formula if in simple mode.
		/// </summary>
		public void UpdateControls(FieldId? fieldId = null) {
			UpdateConditionFieldComboItems(fieldId);
			UpdateFormulaFromSimple();
		}

		/// <summary>
		/// Selection priority: the given fieldId if it is listed; otherwise the current selection
		/// if still listed; otherwise the default field; otherwise the first item, or null when the
		/// band has no fields. Example: after a band switch with no default function, the new
		/// band's first field is selected.
		/// </summary>
		private void UpdateConditionFieldComboItems(FieldId? fieldId = null) {
			using (Db.BeginAccessLock()) {
				//フィールド初期化
				var comboItems = FilterFieldComboItems(GetTargetBandId());
				ConditionFieldComboEditor.ItemsSource = comboItems;

				if (fieldId.HasValue) {
					var selectItem = comboItems.FirstOrDefault(i => i.Value == fieldId.Value);
					if (selectItem != null) {
						ConditionFieldComboEditor.SelectedItem = selectItem;
						return;
					}
				}

				//View再構成前に、選択済みアイテムをチェック
				var selectedItem = ConditionFieldComboEditor.SelectedItem;
				// Reference comparison works because the filtered items are the same instances as
				// in _fieldComboItemList.
				if (comboItems.All(i => !Equals(i, selectedItem))) {
					//選択がすでにないなら指定する
					fieldId = GetDefaultSelectionFieldId();
					if (fieldId.HasValue) {
						var selectItem = comboItems.FirstOrDefault(i => i.Value == fieldId.Value);
						if (selectItem != null) {
							ConditionFieldComboEditor.SelectedItem = selectItem;
							return;
						}
					}

					ConditionFieldComboEditor.SelectedItem = comboItems.FirstOrDefault();
				}
			}
		}

		/// <summary>
		/// A field whose band cannot be resolved counts as BandId.Empty, so it is listed only when
		/// the target band is Empty.
		/// </summary>
		private IList<ComboEditorItem<FieldId>> FilterFieldComboItems(BandId bandId) {
			return _fieldComboItemList
					.Where(i => {
						var fieldId = i.Value;
						var fieldBandId = _table.GetField(fieldId)?.Band?.Id;
						return (fieldBandId ?? BandId.Empty) == bandId;
					})
					.ToArray();
		}

		/// <summary>
		/// A null field disables the compare combo and clears its value. Otherwise the current
		/// comparison survives only if the same item instance is in the new list. Example:
		/// GreaterThan is kept when moving between number fields, but resets to Equals when moving
		/// to a text field. Equals itself is a different instance in each array, so it is
		/// reselected as the first item.
		/// </summary>
		private void UpdateConditionCompare(IField field) {
			//比較コンボ初期化
			using (Db.BeginAccessLock()) {
				if (field == null) {
					ConditionCompareComboEditor.IsEnabled = false;
					ConditionCompareComboEditor.SelectedValue = null;
				}
				else {
					ConditionCompareComboEditor.IsEnabled = true;
					var compareComboItems = GetCompareComboItems(field.GetActualDataType());
					ConditionCompareComboEditor.ItemsSource = compareComboItems;

					//View再構成前に、選択済みアイテムをチェック
					var selectedItem = ConditionCompareComboEditor.SelectedItem;
					if (compareComboItems.All(i => !Equals(i, selectedItem))) {
						//選択がすでにないなら、最初のを選択する
						ConditionCompareComboEditor.SelectedItem = compareComboItems.FirstOrDefault();
					}
				}
			}
		}

		/// <summary>
		/// AutoLink fields throw NotSupportedException, and Calculation or any other type throws
		/// ArgumentOutOfRangeException; either one propagates out of UpdateConditionCompare.
		/// </summary>
		private static ComboEditorItem<SimpleConditionCompareType>[] GetCompareComboItems(DataType actualDataType) {
			switch (actualDataType) {
				case DataType.ShortText:
				case DataType.LongText:
					return StringCompareComboItems;
				case DataType.Number:
					return NumberCompareComboItems;
				case DataType.DateTime:
					return DateCompareComboItems;
				case DataType.TableLink:
					return LinkCompareComboItems;
				case DataType.AutoLink:
					throw new NotSupportedException("現在未対応：" + actualDataType);
				case DataType.Calculation:
				default:
					throw new ArgumentOutOfRangeException(nameof(actualDataType), actualDataType, null);
			}
		}

		/// <summary>
		/// Returns null when the combo has no FieldId selected.
		/// </summary>
		private IField GetSimpleConditionField() {
			var value = ConditionFieldComboEditor.SelectedValue;
			if (value is FieldId fieldId) {
				return _table.GetField(fieldId);
			}

			return null;
		}

		private void ConditionSimpleRadioButtonChecked(object sender, RoutedEventArgs e) {
			UpdateFormulaFromSimple();
		}

		/// <summary>
		/// Picking a field forces simple mode. Inside the guard it then rebuilds the value input
		/// and compare list for the new field's type before regenerating the formula.
		/// </summary>
		private void ConditionFieldComboEditorSelectionChanged(object sender, Infragistics.Controls.Editors.SelectionChangedEventArgs e) {
			_radioButtonBlock.Run(() => {
				ConditionSimpleRadioButton.IsChecked = true;
			});

			using (_radioButtonBlock.Guard()) {
				using (Db.BeginAccessLock()) {
					var field = GetSimpleConditionField();

					ConditionFieldValueInput.UpdateControl(field);
					UpdateConditionCompare(field);
					UpdateFormulaFromSimple();
				}
			}
		}

		private void SimpleConditionChanged() {
			_radioButtonBlock.Run(() => {
				ConditionSimpleRadioButton.IsChecked = true;
			});

			UpdateFormulaFromSimple();
		}

		/// <summary>
		/// Does nothing outside simple mode, so a formula typed or chosen in calculation mode is
		/// not overwritten by the simple inputs.
		/// </summary>
		private void UpdateFormulaFromSimple() {
			if (ConditionSimpleRadioButton.IsChecked != true) {
				return;
			}

			using (Db.BeginAccessLock()) {
				var bandId = GetTargetBandId();
				var band = _table.Schema.GetBand(bandId);
				var simpleCondition = GetSimpleCondition();

				var formulaMaker = new FormulaMaker(band);
				var savingFormula = formulaMaker.Make(simpleCondition);

				UpdateFormulaTextBox(savingFormula, band);
			}
		}

		/// <summary>
		/// Stores and shows a formula only when it parses without error for the band. A null or
		/// erroneous formula clears both the text and _calculationPack, which makes GetCondition
		/// throw.
		/// </summary>
		private void UpdateFormulaTextBox(string savingFormula, IBand band) {
			if (savingFormula != null) {
				using (Db.BeginAccessLock()) {
					var calculationPack = ConditionBundle.GetCalculationPack(Db, savingFormula);
					calculationPack.PrepareCalculationProperty(band);
					if (calculationPack.CalculationProperty.Error == null) {
						var displayFormula = calculationPack.GetDisplayFormula(band);
						_calculationPack = calculationPack;
						CalculationFormulaTextBox.Text = displayFormula;
						return;
					}
				}
			}

			_calculationPack = null;
			CalculationFormulaTextBox.Text = "";
		}

		/// <summary>
		/// Returns null unless simple mode is on and both a field and a comparison are chosen.
		/// Example: a Number field with GreaterThan and an empty value gives null.
		/// </summary>
		private SimpleCondition GetSimpleCondition() {
			if (ConditionSimpleRadioButton.IsChecked != true) {
				return null;
			}

			var field = GetSimpleConditionField();
			if (field == null) {
				return null;
			}

			SimpleConditionCompareType compareType;
			var compareValue = ConditionCompareComboEditor.SelectedValue;
			if (compareValue is SimpleConditionCompareType compareType2) {
				compareType = compareType2;
			}
			else {
				return null;
			}

			var conditionValue = ConditionFieldValueInput.GetConditionValue();
			// A missing value is accepted only for Equals and NotEquals, which then test for an empty value.
			if (conditionValue == null) {
				if (compareType != SimpleConditionCompareType.Equals
						&& compareType != SimpleConditionCompareType.NotEquals
				) {
					return null;
				}
			}

			var condition = new SimpleCondition {
					FieldId = field.Id,
					Value = conditionValue,
					CompareType = compareType
			};
			return condition;
		}

		/// <summary>
		/// Opens the formula dialog seeded with the current formula. On OK it switches to
		/// calculation mode and parses the result against the dialog's band. A null expression
		/// result clears the formula.
		/// </summary>
		private void CalculationFormulaDetailButtonClick(object sender, RoutedEventArgs e) {
			var setting = GetFormulaSetting();
			var window = new FormulaInputWindow(_uiGlobal, setting, null) { Owner = this.FindWindow() };
			window.ShowDialog();

			if (!window.IsOk) {
				return;
			}

			// Only the simple button has a Checked handler, so checking this one does not
			// regenerate a formula from the simple inputs.
			ConditionCalculationRadioButton.IsChecked = true;
			var savingFormula = setting.ExpressionResult?.GetExpression(ExpressionFormat.Save);
			UpdateFormulaTextBox(savingFormula, setting.Band);
		}

		/// <summary>
		/// Reads the band and the current formula under the access lock, and marks the expression
		/// as a condition.
		/// </summary>
		private FormulaSetting GetFormulaSetting() {
			using (Db.BeginAccessLock()) {
				var bandId = GetTargetBandId();
				var band = _table.Schema.GetBand(bandId);
				var formula = _calculationPack?.Formula;
				return new FormulaSetting(ExpressionType.Conditions, formula, band, null, new RefTableDictionary(_table));
			}
		}
	}
}
