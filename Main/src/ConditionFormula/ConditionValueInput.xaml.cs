/*
 * Edits one condition value, showing an editor chosen by the current field's data type: a text
 * box, an editable value-list combo, a date-time input, or a record combo backed by a record
 * selection popup. UpdateControl must receive the field first: it clears the editors when the
 * field changes, shows exactly one editor, and for link types builds the single RecordItem that
 * later reads and writes use. SetConditionValue and GetConditionValue branch on the same data
 * type. Value-list text lives in the combo's inner text box, which is found only once the combo is
 * loaded and visible, so earlier values wait in _pendingValue.
 */
using DataStructure;
using DataStructure.Util;
using Infragistics.Controls.Editors;
using Main.Parts.RecordSelection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using UiSupporting;
using UiSupporting.BindingData;
using UiSupporting.ComboEditor;
using UiSupporting.Managers;
using UiSupporting.UiUtilities;
using static UiSupporting.UiUtilities.ControlUtility;

namespace Main.ConditionFormula
{
	public partial class ConditionValueInput : UserControl
	{
		/// <summary>
		/// Raised through InvokeValueChanged, and only when the control that changed is visible.
		/// </summary>
		public event EventHandler ValueChanged;

		/// <summary>
		/// Assigned by Setup; the record combo's drop-down handler uses it to find the selection
		/// window, so Setup must run before that drop-down opens.
		/// </summary>
		private UiGlobal _uiGlobal;

		private IField _field;

		/// <summary>
		/// Null until SetupValueListComboInnerTextBoxInternal runs; once found it is never reset.
		/// </summary>
		private TextBox _comboInnerTextBox;

		/// <summary>
		/// Holds a value set while the inner text box was still null. It is applied and cleared
		/// once that box is found, and GetTargetText reads it as text until then.
		/// </summary>
		private object _pendingValue;

		private ITable _linkTable;

		/// <summary>
		/// The only item of the record combo; it holds the chosen record ids and is replaced only
		/// when UpdateControl receives a different link field.
		/// </summary>
		private RecordItem _recordItem;

		/// <summary>
		/// True only when a field is set and its value list id is not empty.
		/// </summary>
		private bool HasValueList => _field?.ValueListId.IsEmpty == false;

		public ConditionValueInput()
		{
			InitializeComponent();

			// Runs before any field or inner text box exists, so only the other editors are
			// cleared here.
			this.ClearConditionValue();

			SetupValueListCombo(this.ValueListComboEditor);

			// 絞込データ検索用PAC使用
			this.ValueDateTimeInput.Setup(Application.Current, true, true);

			this.RecordIdComboEditor.IsEditable = false;
			this.RecordIdComboEditor.DisplayMemberPath = "DisplayText";

			this.ValueTextBox.TextChanged += (_, _) => this.InvokeValueChanged(this.ValueTextBox);
			// Both events retry the lookup because it needs the combo to be loaded and visible; a
			// combo loaded while collapsed gets its inner box once it is shown.
			this.ValueListComboEditor.Loaded += (_, _) => this.SetupValueListComboInnerTextBox();
			this.ValueListComboEditor.IsVisibleChanged += (_, _) => this.SetupValueListComboInnerTextBox();
			this.ValueListComboEditor.SelectionChanged += (_, _) => this.InvokeValueChanged(this.ValueListComboEditor);
			this.ValueDateTimeInput.ValueChanged += (_, _) => this.InvokeValueChanged(this.ValueDateTimeInput);
			this.RecordIdComboEditor.SelectionChanged += (_, _) => this.InvokeValueChanged(this.RecordIdComboEditor);
			// The handler always cancels the native drop-down and opens the selection popup
			// instead.
			this.RecordIdComboEditor.DropDownOpening += this.RecordIdComboEditorDropDownOpening;
		}

		/// <summary>各UI提供クラスをインプットレイヤーで使用できるように指定します。</summary>
		/// <param name="uiGlobal"></param>
		public void Setup(UiGlobal uiGlobal)
		{
			this._uiGlobal = uiGlobal;
		}

		private static void SetupValueListCombo(XamComboEditor comboEditor)
		{
			ControlUtility.SetupEditComboEditor(comboEditor);
			// Starts false and is switched on only after the inner text box has been set up.
			comboEditor.OpenDropDownOnTyping = false;
			comboEditor.AllowFiltering = false;
			comboEditor.AllowMultipleSelection = false;
			comboEditor.DisplayMemberPath = "DisplayText";
			// Lets typed text outside the value list stand as the condition value.
			comboEditor.CustomValueEnteredAction = CustomValueEnteredActions.Allow;
		}

		private void SetupValueListComboInnerTextBox()
		{
			if (this._comboInnerTextBox == null && this.ValueListComboEditor.IsLoaded && this.ValueListComboEditor.IsVisible)
			{
				Dispatcher.BeginInvoke(
					new Action(SetupValueListComboInnerTextBoxInternal),
					DispatcherPriority.Loaded		// XamComboEditorItemContainerGenerator に項目が追加されたら実行する
				);
			}
		}

		private void SetupValueListComboInnerTextBoxInternal()
		{
			// The pending value is written before TextChanged is subscribed, so applying it raises
			// no ValueChanged.
			this._comboInnerTextBox = this.ValueListComboEditor.GetInnerTextBox();
			if (this._pendingValue != null)
			{
				this.SetConditionValue(this._pendingValue);
				this._pendingValue = null;
			}

			this._comboInnerTextBox.TextChanged += (_, _) => this.InvokeValueChanged(this.ValueListComboEditor);

			// TexBoxの入力文字表示後に必ずドロップダウンした状態で表示するために、
			// 本プロパティの値変更をできるだけ遅いタイミングで実行する。
			this.Dispatcher.BeginInvoke(new Action(() => this.ValueListComboEditor.OpenDropDownOnTyping = true), DispatcherPriority.Background);
		}

		private void InvokeValueChanged(Control control)
		{
			// Editors that are hidden, for example while UpdateControl switches fields, stay
			// silent.
			if (control.IsVisible)
			{
				this.ValueChanged?.Invoke(this, EventArgs.Empty);
			}
		}

		private async void RecordIdComboEditorDropDownOpening(object sender, CancelEventArgs args)
		{
			// The combo has one item and no real list, so opening it instead toggles the selection
			// popup, anchored to the combo and seeded with the current record ids.
			args.Cancel = true;
			IRecordSelectionWindow window = this._uiGlobal.RecordSelectionManager.GetWindow(this._linkTable.Id);
			if (window == null)
			{
				return;
			}

			if (window.IsVisible)
			{
				window.HidePopup();
			}
			else
			{
				// These handlers are removed in RecordSelectionWindowEnded, so each popup session
				// subscribes them once.
				window.SelectedRecordsChanged += this.RecordSelectionWindowSelectedRecordsChanged;
				window.Ended += this.RecordSelectionWindowEnded;
				await window.ShowPopup(this.RecordIdComboEditor, this._recordItem.RecordIds, false, true);
			}
		}

		private void RecordSelectionWindowSelectedRecordsChanged(object sender, EventArgs e)
		{
			RecordSelectionWindow window = sender as RecordSelectionWindow;
			if (this._recordItem == null)
			{
				return;
			}

			RecordId[] recordIds = window.GetSelectedRecordIds();
			// The chosen ids are stored in the shared RecordItem, which GetConditionValue reads
			// later.
			this._recordItem.RecordIds = recordIds;
			XamComboEditor comboEditor = window.TargetElement as XamComboEditor;
			this.SetSelectedRecordIds(comboEditor, recordIds);
			this.InvokeValueChanged(this.RecordIdComboEditor);
		}

		private void SetSelectedRecordIds(XamComboEditor editor, RecordId[] recordIds)
		{
			// An empty id array clears the selection, so the combo shows nothing; otherwise it
			// selects the single RecordItem. The assignment happens only when the selection
			// actually differs.
			RecordItem item = (recordIds.Length != 0) ? this._recordItem : null;
			if (Equals(editor?.SelectedItem, item) == false)
			{
				editor.SelectedItem = item;
			}
		}

		private void RecordSelectionWindowEnded(object sender, EventArgs e)
		{
			(sender as RecordSelectionWindow).SelectedRecordsChanged -= this.RecordSelectionWindowSelectedRecordsChanged;
			(sender as RecordSelectionWindow).Ended -= this.RecordSelectionWindowEnded;
		}

		private void ClearConditionValue()
		{
			this.ValueTextBox.Text = "";
			if (this._comboInnerTextBox != null)
			{
				this._comboInnerTextBox.Text = "";
			}
			this.ValueDateTimeInput.Value = null;
			this.RecordIdComboEditor.SelectedItem = null;
		}

		public void UpdateControl(IField field)
		{
			// This is a reference comparison; passing the same field again keeps the entered
			// value.
			bool fieldChanged = field != this._field;
			if (fieldChanged)
			{
				this.ClearConditionValue();
			}
			// The field is assigned before the switch so that HasValueList reflects the new field.
			this._field = field;

			// All editors are hidden first, then exactly one is made visible below.
			this.ValueTextBox.Visibility = Visibility.Collapsed;
			this.ValueListComboEditor.Visibility = Visibility.Collapsed;
			this.ValueDateTimeInput.Visibility = Visibility.Collapsed;
			this.RecordIdComboEditor.Visibility = Visibility.Collapsed;

			if (field == null)
			{
				// With no field, a disabled text box stands in as an empty placeholder.
				this.ValueTextBox.Visibility = Visibility.Visible;
				this.ValueTextBox.IsEnabled = false;
				return;
			}
			this.ValueTextBox.IsEnabled = true;

			DataType actualDataType = field.GetActualDataType();
			switch (actualDataType)
			{
				case DataType.ShortText:
				case DataType.LongText:
				case DataType.Number:
					if (this.HasValueList)
					{
						this.ValueListComboEditor.ItemsSource = GetItemsSource(field);
						this.ValueListComboEditor.Visibility = Visibility.Visible;
					}
					else
					{
						this.ValueTextBox.Visibility = Visibility.Visible;
					}
					break;

				case DataType.DateTime:
					this.ValueDateTimeInput.Mask = DataFormatDefines.GetMask(field.DataFormat);
					this.ValueDateTimeInput.Visibility = Visibility.Visible;
					break;

				case DataType.TableLink:
				case DataType.AutoLink:
					{
						// The link item is rebuilt only on a field change, so a repeated call with
						// the same field keeps the selected records.
						if (fieldChanged)
						{
							this._linkTable = field.GetLinkTable();
							this._recordItem = new RecordItem(this._linkTable);
							RecordItem[] itemsSource = { this._recordItem };
							this.RecordIdComboEditor.ItemsSource = itemsSource;
						}
						this.RecordIdComboEditor.Visibility = Visibility.Visible;
					}
					break;

				default:
					// Any other data type is unsupported and throws.
					throw new ArgumentOutOfRangeException(nameof(actualDataType), actualDataType, null);
			}
		}

		/// <summary>
		/// Each value-list value is turned into a string and used as both the item value and its
		/// display text; if there is no value list, it returns null and the combo has no items.
		/// </summary>
		private static IEnumerable GetItemsSource(IField field)
		{
			IValueList valueList = field.GetValueList();
			if (valueList == null)
			{
				return null;
			}

			var formatedCollection = new List<string>();
			foreach (object str in valueList.Data.Values)
			{
				formatedCollection.Add($"{str}");
			}
			return from i in formatedCollection select new ComboEditorItem<string>(i, i);
		}

		public void SetConditionValue(object value)
		{
			if (this._field == null)
			{
				return;
			}
			// Does nothing when no field is set. Link types need the RecordItem created by
			// UpdateControl.
			DataType actualDataType = this._field.GetActualDataType();
			switch (actualDataType)
			{
				case DataType.ShortText:
				case DataType.LongText:
				case DataType.Number:
					if (this.HasValueList)
					{
						if (this._comboInnerTextBox == null)
						{
							// The inner text box does not exist yet;
							// SetupValueListComboInnerTextBoxInternal applies this value later.
							this._pendingValue = value;
						}
						else
						{
							this._comboInnerTextBox.Text = $"{value}";
						}
					}
					else
					{
						this.ValueTextBox.Text = $"{value}";
					}
					break;

				case DataType.DateTime:
					// Any non-DateTime value, including null, clears the input.
					this.ValueDateTimeInput.Value = value as DateTime?;
					break;

				case DataType.TableLink:
				case DataType.AutoLink:
					{
						// A null or non-RecordId value gives an empty array, which clears the
						// selection.
						RecordId[] recordIds = (value is RecordId recordId) ? new[] { recordId } : RecordId.EmptyArray;
						this._recordItem.RecordIds = recordIds;
						this.SetSelectedRecordIds(this.RecordIdComboEditor, recordIds);
					}
					break;

				default:
					throw new ArgumentOutOfRangeException(nameof(actualDataType), actualDataType, null);
			}
		}

		public object GetConditionValue()
		{
			if (this._field == null)
			{
				return null;
			}
			DataType actualDataType = this._field.GetActualDataType();
			// Text is read for every type but is used only by the text and number branches.
			string targetText = this.GetTargetText();
			switch (actualDataType)
			{
				case DataType.ShortText:
				case DataType.LongText:
					// Empty text means no condition value; for example, "" returns null.
					return string.IsNullOrEmpty(targetText) ? (object)null : targetText;

				case DataType.Number:
					// Returns the double when DataUtility.Convert reports success; otherwise,
					// including for empty text, it returns null.
					return DataUtility.Convert(targetText, out double number, null) ? number : (double?)null;

				case DataType.DateTime:
					return this.ValueDateTimeInput.Value;

				case DataType.TableLink:
				case DataType.AutoLink:
					{
						RecordId[] recordIds = this._recordItem.RecordIds;
						// Only the first selected record is used; an empty or missing id returns
						// null.
						RecordId recordId = (recordIds.Length != 0) ? recordIds[0] : RecordId.Empty;
						return recordId.IsEmpty ? (object)null : recordId;
					}

				default:
					throw new ArgumentOutOfRangeException(nameof(actualDataType), actualDataType, null);
			}
		}

		private string GetTargetText()
		{
			if (HasValueList)
			{
				// Before the inner text box exists, the pending value is returned as text, so a
				// value set early still reads back; with no pending value this gives an empty
				// string.
				return this._comboInnerTextBox?.Text ?? $"{this._pendingValue}";
			}
			return this.ValueTextBox.Text;
		}
	}
}
