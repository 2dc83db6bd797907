/*
 * Builds the customization panes, warning messages and help links for one field definition inside
 * a WPF stack panel, choosing them from the field's data type, format, calculation auto-input and
 * auto-number settings. UpdatePanel clears the panel and rebuilds it in a fixed order: data-type
 * panes, then auto-input, then auto-number, then warnings, then help links. Each pane with a
 * setting button gets a callback that opens a modal dialog owned by the host window. On acceptance
 * the callback asks the injected begin-edit function for permission, writes the result into the
 * field, and returns new summary text for the pane. A null return leaves the pane's text as it
 * was.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using DataStructure.Calculation;
using Main.FieldDefinition;
using Main.FieldDefinition.AutoInput;
using Main.FieldDefinition.Calculation;
using Main.FieldDefinition.Number;
using Main.FieldDefinition.TableLink;
using UiSupporting;
using UiSupporting.UserControls;
using DataFormat = DataStructure.DataFormat;
using UiUtilities = UiSupporting.UiUtilities;

namespace Main.FieldDefinition
{
	/// <summary>
	/// Holds no field state of its own; everything it edits is reached through the DefViewField
	/// passed to UpdatePanel, and host behaviour is supplied as delegates.
	/// </summary>
	public class DescriptionCustomManager
	{
		#region 変数

		private readonly UiGlobal _uiGlobal;
		private readonly Window _window;
		private readonly StackPanel _panel;
		/// <summary>
		/// Called after a dialog is accepted and before any field change; a false return drops the
		/// dialog result, so the field stays unchanged.
		/// </summary>
		private readonly Func<bool> _beginEditFunc;
		/// <summary>
		/// Returns a disposable scope that is held only while the auto-number format dialog runs
		/// and its result is applied.
		/// </summary>
		private readonly Func<IDisposable> _refTableDictionaryUsingFunc;
		/// <summary>
		/// Receives where a schema check error lies so the host can move focus there.
		/// </summary>
		private readonly Action<ActiveInfo> _setActiveAction;

		#endregion

		#region プロパティ

		/// <summary>
		/// Resolved from the UI global on every access rather than cached in a field.
		/// </summary>
		private Data.MainContainer Main => _uiGlobal.Container<Data.MainContainer>();
		private IDatabase Db => _uiGlobal.Db;

		#endregion

		#region コンストラクタ

		public DescriptionCustomManager(UiGlobal uiGlobal, Window window, StackPanel panel, Func<bool> beginEditFunc, Func<IDisposable> refTableDictionaryUsingFunc, Action<ActiveInfo> setActiveAction)
		{
			_uiGlobal = uiGlobal;
			_window = window;
			_panel = panel;
			_beginEditFunc = beginEditFunc;
			_refTableDictionaryUsingFunc = refTableDictionaryUsingFunc;
			_setActiveAction = setActiveAction;
		}

		#endregion

		private bool BeginEdit()
		{
			return _beginEditFunc();
		}

		/// <summary>
		/// Rebuilds the panel for one field; panes must exist before warnings, so warnings are
		/// collected in a list and appended after all panes.
		/// </summary>
		public void UpdatePanel(DefViewField viewField)
		{
			// 一旦クリアしてから追加する
			var childrenList = _panel.Children;
			// Clearing first means a second call for another field replaces the content instead of
			// appending to it.
			childrenList.Clear();
			var conflictList = new List<string>();
			var helpLinkList = new List<HelpLink>();

			// フィールドに応じた表示
			var field = viewField.Field;
			switch (viewField.DataType)
			{
				// テキスト
				case DataType.ShortText:
				{
					// 書式 == 郵便番号
					if (viewField.DataFormat == DataFormat.ZipCode)
					{
						var pane = new FieldCustomPane("郵便番号から住所を入力", () => OpenZipAddressConvertSetting(viewField)) { ContentText = viewField.GetZipCodeConvertText() };
						childrenList.Add(pane);

						if (viewField.MultiValue)
						{
							conflictList.Add("郵便番号から住所を入力するには「複数値」をオフにして下さい。");
						}

						// 入力先チェック
						var addressField = GetAddressField(viewField);
						// With no address target set, only the multi-value warning can appear; the
						// target's type and multi-value checks run only when a target is found.
						if (addressField != null)
						{
							if (addressField.DataType != DataType.ShortText && addressField.DataType != DataType.LongText)
							{
								conflictList.Add("郵便番号から住所を入力するには、入力先フィールドをテキスト型にして下さい。");
							}
							else if (addressField.MultiValue)
							{
								conflictList.Add("郵便番号から住所を入力するには、入力先フィールドの「複数値」をオフにして下さい。");
							}
						}
					}

					break;
				}
				
				// 数値
				case DataType.Number:
				{
					// カスタム数値の書式
					if (viewField.DataFormat == DataFormat.CustomNumber)
					{
						var pane = new FieldCustomPane("カスタム数値の書式", () => OpenCustomNumberFormatSetting(viewField)) { ContentText = viewField.GetCustomNumberFormatText() };
						childrenList.Add(pane);
					}
					else
					{
						// Any non-custom number format gets the warning unless the field is
						// auto-numbered.
						if (!field.IsAutoNumber)
						{
							// オートナンバー以外は注意する
							conflictList.Add("小数点以下の桁数指定や3桁コンマ区切りなどは書式で「カスタム数値」を選んで下さい。");
						}
					}

					break;
				}

				// グループリンク
				case DataType.TableLink:
				{
					AddHelpLink(helpLinkList, "リンクの基本と応用", "https://help.example/_link_basic/");
					AddHelpLink(helpLinkList, "リンクの活用法「顧客毎のデータ管理」", "https://help.example/_link_application/");
					break;
				}

				// データリンク
				case DataType.AutoLink:
				{
					AddHelpLink(helpLinkList, "リンクの基本と応用", "https://help.example/_link_basic/");
					AddHelpLink(helpLinkList, "リンクの活用法「顧客毎のデータ管理」", "https://help.example/_link_application/");

					var autoLinkSetting = viewField.AutoLinkSetting;
					// The single/multi-value pane appears only for a valid link setting; its
					// button opens the linked table's field definition on the uniqueness property
					// and returns null, so the pane text is not replaced.
					if (autoLinkSetting.IsValid())
					{
						// 単一値/複数値
						var pane = new FieldCustomPane("単一値/複数値", () =>
						{
							// 検索対象フィールドの編集
							Main.TableManager.OpenFieldDefinition(autoLinkSetting.GetLinkTableId(), autoLinkSetting.LinkFieldId, DefViewField.Property.IsUniq);
							return null;
						}) { ContentText = viewField.MultiValue ? "複数値" : "単一値" };

						var linkTable = autoLinkSetting.GetLinkTable();
						var linkField = autoLinkSetting.GetLinkField();
						// A missing table or field leaves a null description, which interpolates
						// as empty, so the remark still reads without the parenthesised name.
						var tableDescription = linkTable == null ? null : $"({linkTable.Name})";
						var fieldDescription = linkField == null ? null : $"({linkField.Name})";
						var remark = $"リンク対象テーブル{tableDescription}の検索対象フィールド{fieldDescription}が重複禁止なら単一値、そうでないなら複数値になります。";

						pane.SetRemark(remark);
						childrenList.Add(pane);
					}

					break;
				}

				// 計算
				case DataType.Calculation:
				{
					var expressionResultText = viewField.GetExpressionResultString();
					// A null result text adds neither calculation pane; the result-settings pane
					// additionally needs a successful expression result.
					if (expressionResultText != null)
					{
						// 計算式の結果
						var pane = new FieldCustomPane("計算式の結果");
						pane.ContentText = expressionResultText;
						childrenList.Add(pane);

						if (viewField.IsExpressionResultOk)
						{
							// 計算結果に応じた設定
							var pane2 = new FieldCustomPane("計算結果に応じた設定", () => OpenCalculationResultSetting(viewField)) { ContentText = GetCalculationResultSettingText(viewField.Field) };
							childrenList.Add(pane2);
						}
					}

					break;
				}
			}

			// 計算自動入力
			var calculationAutoInput = field.CalculationAutoInput;
			// Checked for every data type, independent of the switch above.
			if(calculationAutoInput != null)
			{
				var pane = new FieldCustomPane("自動入力タイミング", () => OpenCalculationAutoInputTimingSettingWindow(field))
				{
					ContentText = calculationAutoInput.GetInputTimingText()
					,
				};
				childrenList.Add(pane);
			}

			// オートナンバー
			var autoNumberDefinition = field.AutoNumber;
			if (autoNumberDefinition != null)
			{
				// 次の値
				var pane1 = new FieldCustomPane("オートナンバー値", () => OpenAutoNumberValueSettingWindow(viewField)) { ContentText = GetAutoNumberNextValueText(viewField) };
				childrenList.Add(pane1);

				// The FormulaSetting is built once here and shared by the pane's text and its
				// dialog, so both describe the same format.
				if (field.DataType == DataType.ShortText)
				{
					// オートナンバー書式
					var formulaSetting = new FormulaSetting(ExpressionType.AutoNumberFormat, autoNumberDefinition.FormulaFormat, viewField.ViewBand.Band, field, viewField.RefTableDictionary);
					var pane2 = new FieldCustomPane("オートナンバーの書式", () => OpenAutoNumberFormatSettingWindow(field, formulaSetting))
					{
						ContentText = GetAutoNumberFormatDescription(autoNumberDefinition, formulaSetting)
					};
					childrenList.Add(pane2);
				}

				// Only a hint for auto-numbered fields that are not unique; it does not block
				// anything.
				if (!viewField.IsUniq)
				{
					conflictList.Add("「重複禁止」を指定すると、手入力やインポートした値と重複しないオートナンバー値が割り当てられます。（推奨）");
				}
			}

			// エラーパネールを追加
			foreach (var message in conflictList)
			{
				childrenList.Add(new FieldMessagePane(message));
			}

			// ヘルプリンクを追加
			foreach (var helpLink in helpLinkList)
			{
				childrenList.Add(helpLink);
			}
		}

		private static DefViewField GetAddressField(DefViewField viewField)
		{
			// A missing zip detail and an empty address id both lead to null, so callers treat
			// them the same.
			var addressFieldId = viewField.ZipCodeDetail?.AddressFieldId ?? DataStructure.FieldId.Empty;
			if (addressFieldId.IsEmpty)
			{
				return null;
			}

			return viewField.ViewBand.FindViewField(addressFieldId);
		}

		private void AddHelpLink(List<HelpLink> helpLinkList, string label, string url)
		{
			var helpLink = new HelpLink();
			helpLink.Text = label;
			helpLink.Margin = new System.Windows.Thickness(4.0);
			// Each link captures its own url, so links added in one call do not share targets.
			helpLink.SetAction(() => _uiGlobal.JumpWebPage(url));
			helpLinkList.Add(helpLink);
		}
		
		private string OpenZipAddressConvertSetting(DefViewField viewField)
		{
			// 入力先になる可能性があるかチェック
			if(!viewField.ViewBand.FieldCollection.Any(ZipAddressConvertSettingWindow.CanBeAddressTarget))
			{
				_uiGlobal.ShowMessage("入力先に指定出来るフィールドがありません。\nまず、テキストフィールドを追加してください。", "郵便番号から住所を入力", MessageBoxButton.OK, null);
				return null;
			}

			// チェック
			var viewSchema = viewField.ViewBand.ViewSchema;
			var checker = new Checker(true);
			// The schema must pass the check and refresh its data structure before the dialog
			// opens; on error the message is shown, focus moves to the error and no dialog
			// appears.
			var checkError = viewSchema.Check(checker);
			if (checkError != null)
			{
				_uiGlobal.ShowMessage(checkError.Message, "郵便番号から住所を入力", MessageBoxButton.OK, null);
				_setActiveAction(checkError.GetActiveInfo());
				return null;
			}
			viewSchema.UpdateDataStructure();

			// ダイアログ表示
			var window = new ZipAddressConvertSettingWindow(_uiGlobal, viewField);
			// Seeds the dialog with the current detail so cancelling changes nothing.
			window.ZipCodeDetail = viewField.ZipCodeDetail;
			var result = ShowSettingWindow(window);
			if (!result)
			{
				return null;
			}

			if (!BeginEdit())
			{
				return null;
			}

			viewField.ZipCodeDetail = window.ZipCodeDetail;
			return viewField.GetZipCodeConvertText();
		}

		private string OpenCustomNumberFormatSetting(DefViewField viewField)
		{
			var window = new CustomNumberFormatSettingWindow();
			window.CustomNumberFormat = viewField.CustomNumberFormat;
			var result = ShowSettingWindow(window);
			if (!result)
			{
				return null;
			}
			
			if(!BeginEdit())
			{
				return null;
			}

			viewField.CustomNumberFormat = window.CustomNumberFormat;
			return viewField.GetCustomNumberFormatText();
		}

		private string OpenCalculationResultSetting(DefViewField viewField)
		{
			var field = viewField.Field;
			// The dialog is seeded with the field's actual data type, its calculated and direct
			// formats and its button setting.
			var window = new CalculationResultSettingWindow(field.GetActualDataType(), field.GetCellValueFormatCalculation(), field.CellValueFormatDirect, field.FunctionButton);
			var result = ShowSettingWindow(window);
			if (!result)
			{
				return null;
			}

			if (!BeginEdit())
			{
				return null;
			}

			viewField.SetCellValueFormatDirect(window.GetCellValueFormatDirect());
			viewField.FunctionButton = window.GetFunctionButton();

			// Text is recomputed from the field after the setters run, so it reflects the stored
			// values.
			return GetCalculationResultSettingText(field);
		}

		private static string GetCalculationResultSettingText(IField field)
		{
			var list = new List<string>();

			// 結果書式
			var formatType = field.IsFormatDirect ? "手動" : "自動";
			// The description comes from the field, so it matches whichever format mode is active.
			var formatDescription = field.GetFormatDescription();
			list.Add($"{formatType}書式:{formatDescription}");

			// 計算ボタン
			if (field.FunctionButton != FunctionButtonType.None)
			{
				DefViewField.AddFunctionButtonText(list, field);
			}

			// One format entry plus any function-button entries, separated by ", ".
			return string.Join(", ", list);
		}

		private string OpenCalculationAutoInputTimingSettingWindow(IField field)
		{
			var calculationAutoInput = field.CalculationAutoInput;
			var window = new CalculationAutoInputTimingSettingWindow()
			{
				InputTiming = calculationAutoInput.InputTiming,
			};
			var result = ShowSettingWindow(window);
			if (!result)
			{
				return null;
			}

			if (!BeginEdit())
			{
				return null;
			}

			// Keeps the existing formula and swaps only the timing, replacing the definition
			// object instead of changing the old one.
			var redefine = new CalculationAutoInputDefinition(calculationAutoInput.Formula, window.InputTiming, Db, field);
			field.CalculationAutoInput = redefine;
			return redefine.GetInputTimingText();
		}

		private string OpenAutoNumberValueSettingWindow(DefViewField viewField)
		{
			var window = new AutoNumberNextValueSettingWindow(_uiGlobal, viewField);
			// The dialog result is ignored and BeginEdit is not called here; the text is always
			// recomputed, so the pane refreshes even after cancel.
			ShowSettingWindow(window);

			return GetAutoNumberNextValueText(viewField);
		}

		private static string GetAutoNumberNextValueText(DefViewField viewField)
		{
			var next = viewField.GetAutoNumberNextValue();
			return string.Format("次の値：{0}", next);
		}

		private string OpenAutoNumberFormatSettingWindow(IField field, FormulaSetting formulaSetting)
		{
			// The scope is disposed on every exit path, including cancel and a refused edit.
			using (_refTableDictionaryUsingFunc())
			{
				var autoNumberDefinition = field.AutoNumber;
				var window = new AutoNumberFormatSettingWindow(_uiGlobal, autoNumberDefinition, formulaSetting);
				var result = ShowSettingWindow(window);
				if (!result)
				{
					return null;
				}

				if (!BeginEdit())
				{
					return null;
				}

				var format = window.GetResult();
				field.AutoNumber = format;
				return GetAutoNumberFormatDescription(format, formulaSetting);
			}
		}

		private static string GetAutoNumberFormatDescription(AutoNumberDefinition autoNumber, FormulaSetting formulaSetting)
		{
			var format = formulaSetting.ToString();
			// An empty format yields the no-format text and skips the reset note.
			if (string.IsNullOrEmpty(format))
			{
				return "書式指定なし";
			}

			var sb = new System.Text.StringBuilder("書式: " + format);
			if (autoNumber.ResetEnable)
			{
				// For example, with reset enabled and an initial value of 1, the text gains a
				// reset note containing 1.
				sb.Append($", {autoNumber.InitValue}にリセット");
			}

			return sb.ToString();
		}

		private bool ShowSettingWindow(Window window)
		{
			window.Owner = _window;
			window.WindowStartupLocation = WindowStartupLocation.CenterOwner;
			// ShowDialog returns a nullable bool; both null and false count as cancelled.
			return window.ShowDialog() == true;
		}
	}

	public partial class FieldCustomPane : UserControl
	{
		public string ContentText
		{
			set => ContentTextBlock.Text = value;
			get => ContentTextBlock.Text;
		}

		/// <summary>
		/// Without a callback the setting button is collapsed, so the pane only displays text.
		/// </summary>
		public FieldCustomPane(string title, Func<string> openFunc = null)
		{
			InitializeComponent();
			this.TitleTextBlock.Text = title;
			UiUtilities.ControlUtility.SetupGroupBox(MainGroupBox);

			// ボタン表示
			if (openFunc == null)
			{
				this.SettingButton.Visibility = Visibility.Collapsed;
			}
			else
			{
				this.SettingButton.Click += (sender, e) =>
				{
					var result = openFunc();
					// Callbacks return null for cancel, a refused edit or no change, which keeps
					// the current text.
					if (result != null)
					{
						this.ContentText = result;
					}
				};
			}
		}

		public void SetRemark(string remark)
		{
			this.RemarkTextBlock.Text = remark;
			// An empty or null remark collapses the block so it takes no space.
			this.RemarkTextBlock.Visibility = string.IsNullOrEmpty(remark) ? Visibility.Collapsed : Visibility.Visible;
		}
	}
}
