/*
 * Builds and drives one incoming-call popup window. The constructor loads the settings, builds the
 * head and foot from the leading and trailing fixed display items, and registers UpdateUi for data
 * changes. UpdateUi fills the body with one panel per searched record. SearchRecords first returns
 * the result handed to the constructor and afterwards searches again only when the linked tables
 * are newer than the caller's timestamp. Sliding is done by animating SlidePhase, which moves Top
 * through UpdatePhase. The hand buttons and the Closed handler report a busy state back to the
 * CtiPopupManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using DataStructure;
using UiSupporting;
using JetBrains.Annotations;
using UiSupporting.DataGrid;
using Infragistics.Windows.DataPresenter;
using Main.Data;
using Main.MainPanes.RecordList;
using Main.Parts.Filter;
using UiSupporting.Managers;
using UiSupporting.UserControls;
using UtilitiesLib.Basic;
using Cti;
using Main.Cti.Setting;

// ReSharper disable VirtualMemberCallInConstructor

namespace Main.Cti.Popup
{
	public partial class CtiPopupWindow
	{
		/// <summary>
		/// Cap on body record panels. AddBodyPanels returns true when the count passes it, so the
		/// 11th record stops the build and UpdateUi adds an overflow notice after the first 10
		/// panels.
		/// </summary>
		private const int FoundRecordCountMax = 10;
		/// <summary>
		/// Left margin applied to every text block made by CreateTextBlock.
		/// </summary>
		private const int TextMarginLeft = 7;

		private readonly UiGlobal _uiGlobal;
		private readonly CtiPopupManager _ctiPopupManager;
		private readonly CtiPopupInfo _popupInfo;

		/// <summary>
		/// Replaced, together with _customSetting and _extractor, on each SetCtiSetting call, so
		/// all three always come from the same CtiSettingData.
		/// </summary>
		[NotNull] private PopupSetting _popupSetting;
		[NotNull] private CustomSetting _customSetting;
		[UsedImplicitly] private CtiNotifyTextExtractor _extractor;

		/// <summary>
		/// The shown display settings left after CreateFixElements strips off the fixed head and
		/// foot runs; every body panel is built from this same list.
		/// </summary>
		private IList<DisplaySetting> _bodyDisplaySettingList;
		/// <summary>
		/// Result passed to the constructor. SearchRecords returns it once instead of searching,
		/// until a positive lastAge or UpdateElements clears it.
		/// </summary>
		private CtiTelSearchResult _firstTelSearchResult;
		/// <summary>
		/// Set at the end of UpdateUi. With search disabled, SearchRecords returns an empty result
		/// only while this is still false.
		/// </summary>
		private bool _initialized;
		/// <summary>
		/// One-shot timer armed by SetDisplayTime; a newer call disposes it.
		/// </summary>
		private Timer _autoCloseTimer;

		private MainContainer Main => _uiGlobal.Container<MainContainer>();
		private CtiManager CtiManager => Main.CtiManager;
		private IDatabase Db => _uiGlobal.Db;
		private bool UseBusyMode => CtiManager.UseBusyMode;
		internal UIElement SearchResultElement { get; private set; }
		public bool IsBusy { get; private set; }
		/// <summary>
		/// Lowest Top that UpdatePhase will set during the slide.
		/// </summary>
		public double MinTop { get; set; }
		/// <summary>
		/// Top at phase 0 of the slide animation.
		/// </summary>
		public double StartTop { get; set; }
		/// <summary>
		/// Target position. UpdatePhase slides toward it, and WindowLocationChanged overwrites it
		/// once the slide has finished.
		/// </summary>
		public double LogicalLeft { get; set; }
		public double LogicalTop { get; set; }
		public string PopupId { get; set; }

		/// <summary>
		/// Each change calls UpdatePhase, so animating this value from 0 to 1 moves the window from
		/// StartTop to LogicalTop.
		/// </summary>
		public static readonly DependencyProperty SlidePhaseProperty = DependencyProperty.RegisterAttached("SlidePhase", typeof(double), typeof(CtiPopupWindow), new PropertyMetadata(0D, OnSlidePhaseChanged));

		public double SlidePhase
		{
			get { return (double)GetValue(SlidePhaseProperty); }
			set { SetValue(SlidePhaseProperty, value); }
		}

		private static void OnSlidePhaseChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
		{
			var p = sender as CtiPopupWindow;
			p.UpdatePhase((double)e.NewValue);
		}

		/// <summary>
		/// Rebuilds the extractor with the given search result and copies the serial number over
		/// from the previous one. On the first call, from the constructor, the previous extractor
		/// is null.
		/// </summary>
		private void SetCtiSetting(CtiSettingData ctiSetting, CtiTelSearchResult telSearchResult)
		{
			_popupSetting = ctiSetting.Popup;
			_customSetting = ctiSetting.Custom;
			var oldExtractor = _extractor;
			_extractor = new CtiNotifyTextExtractor(
				_uiGlobal, _ctiPopupManager.CtiManager, _popupInfo, telSearchResult, _customSetting);
			_extractor.CopySerialNoFrom(oldExtractor);
		}

		public CtiPopupWindow(
			UiGlobal uiGlobal, CtiPopupManager ctiPopupManager, CtiPopupInfo info, CtiSettingData ctiSetting, CtiTelSearchResult telSearchResult)
		{
			// Must run first, because the named elements used below are created here.
			InitializeComponent();

			_uiGlobal = uiGlobal;
			_ctiPopupManager = ctiPopupManager;
			_popupInfo = info;
			SetCtiSetting(ctiSetting, telSearchResult);
			// Stored after SetCtiSetting so that the first SearchRecords call reuses this result
			// instead of searching again.
			_firstTelSearchResult = telSearchResult;

			UiSupporting.UiUtilities.ControlUtility.SetMouseDragMovable(this, null); // ウィンドウ全体でドラッグで動かせるように（アイコン上はだめ）
			UiSupporting.UiUtilities.ControlUtility.SetMouseDragMovable(this, BodyStackPanel); // ウィンドウ全体でドラッグで動かせるように

			// 共有モードでないならば、メリットがないので消す
			if (!Db.IsShare())
				Hand1Button.Visibility = Visibility.Collapsed;
			// Always hidden at start; Hand1ButtonClick shows it only when busy mode is on.
			Hand2Button.Visibility = Visibility.Collapsed;

			var iconInfo = CtiPersonIconInfo.GetIconInfo(info.SearchResult);
			if (iconInfo != null)
			{
				IconRectangle.Style = _uiGlobal.FindStyle(iconInfo.StyleName);
				IconRectangle.ToolTip = iconInfo.Description;
			}

			MainBorder.Background = GetBackgroundBrush(info);

			// Only the head and foot are built here; the body is filled by UpdateUi.
			CreateFixElements(ctiSetting, info);

			MenuButton.SetMenuCreator(CreateMenu);

			AppButton.Click += AppButtonClick;
			Hand1Button.ToolTip = UseBusyMode
				? "「はい、私が応対します」\n" +
				  "(他PCのポップアップを消し、応対終了までポップアップを止める)"
				: "「はい、私が応対します」\n" +
				  "(他PCのポップアップを消す)";
			Hand2Button.ToolTip = "「応対終わりました」\n" +
			                      "(ポップアップを再開する)";

			Hand1Button.Click += Hand1ButtonClick;
			Hand2Button.Click += Hand2ButtonClick;
			CloseButton.Click += (a, b) => Close();

			LocationChanged += WindowLocationChanged;

			// Clears the busy flag on close so the manager no longer counts this window as busy.
			Closed += (a, b) => SetBusy(false);

			// UpdateUi receives the timestamp it compares against the link table age in
			// SearchRecords.
			uiGlobal.RegisterDataChanged(this, UpdateUi);
		}

		private void AppButtonClick(object sender, RoutedEventArgs e)
		{
			UiSupporting.UiUtilities.ControlUtility.ActivateWindow(_uiGlobal.MainWindow as MainWindow);
		}

		/// <summary>
		/// Splits the shown display settings into three parts: the leading run of fixed items goes
		/// to the head, the trailing run goes to the foot, and the rest goes to the body. For
		/// example, [Device, TelNumber, SearchResult, DateTime] gives head [Device, TelNumber],
		/// body [SearchResult] and foot [DateTime]. If every item is fixed, the head takes them all
		/// and the body stays empty.
		/// </summary>
		private void CreateFixElements([NotNull] CtiSettingData ctiSetting, [NotNull] CtiPopupInfo info)
		{
			var headDisplaySettingList = new List<DisplaySetting>();
			var bodyDisplaySettingList = _popupSetting.Display.Where(setting => setting.IsShown).ToList();
			var footDisplaySettingList = new List<DisplaySetting>();

			// Iterates over a copy because the list is modified inside the loop.
			foreach (var setting in bodyDisplaySettingList.ToArray())
			{
				if (!IsFixItem(setting))
					break;
				headDisplaySettingList.Add(setting);
				bodyDisplaySettingList.Remove(setting);
			}

			// Walks the list backwards; inserting at index 0 keeps the foot in its original order.
			foreach (var setting in bodyDisplaySettingList.AsEnumerable().Reverse().ToArray())
			{
				if (!IsFixItem(setting))
					break;
				footDisplaySettingList.Insert(0, setting);
				bodyDisplaySettingList.Remove(setting);
			}

			_bodyDisplaySettingList = bodyDisplaySettingList;
			// The database lock is held while elements read record and table data.
			using (Db.BeginAccessLock())
			{
				AddElements(info, headDisplaySettingList, HeadStackPanel);
				AddElements(info, footDisplaySettingList, FootStackPanel);
			}
		}

		/// <summary>
		/// Only moves made after the slide has finished (phase 1 or more) update the logical
		/// position. During the slide, the moves come from UpdatePhase itself.
		/// </summary>
		private void WindowLocationChanged(object sender, EventArgs e)
		{
			if (SlidePhase < 1)
				return;
			LogicalTop = Top;
			LogicalLeft = Left;
		}

		/// <summary>
		/// Disposes any earlier timer first, so only the latest call counts. If the window is not
		/// yet loaded, the call is repeated from Loaded. A value of 0 or less leaves no timer, and
		/// the window stays open. For example, sec = 5 gives a 5000 ms due time, and an infinite
		/// period makes it fire once.
		/// </summary>
		public void SetDisplayTime(int sec)
		{
			_autoCloseTimer?.Dispose();
			_autoCloseTimer = null;

			if (!IsLoaded)
			{
				// Loadedされない問題を避けるため。
				Loaded += (a, b) => SetDisplayTime(sec);
				return;
			}

			if (sec <= 0)
				return;

			// The timer fires on a thread-pool thread, so Close is marshalled onto the window's
			// dispatcher.
			TimerCallback timerDelegate = obj => Dispatcher.BeginInvoke(new Action(Close));
			_autoCloseTimer = new Timer(timerDelegate, null, sec * 1000, Timeout.Infinite);
		}

		/// <summary>
		/// Fixed items are the kinds that never need a searched record. A CustomNoticeButton counts
		/// as fixed only when the custom format has no field item, because field items are
		/// extracted from the record.
		/// </summary>
		private bool IsFixItem([NotNull] DisplaySetting setting)
		{
			switch (setting.Kind)
			{
				case CtiDisplayKind.Device:
				case CtiDisplayKind.TelNumber:
				case CtiDisplayKind.DateTime:
					return true;
				case CtiDisplayKind.SearchResult:
				case CtiDisplayKind.OperationButton:
				case CtiDisplayKind.SearchResultDisplayField:
					return false;
				case CtiDisplayKind.CustomNoticeButton:
					return !HasFieldItemInCustomFormat();
				default:
					return false;
			}
		}

		/// <summary>
		/// Adds, in order, a close-all item, the mode items from CtiManager, and an item that opens
		/// the popup settings tab.
		/// </summary>
		private void CreateMenu(ContextMenu menu)
		{
			MenuData.AddItems(menu,
				MenuData.MenuLeaf("すべて閉じる", _ctiPopupManager.CloseAll)
			);
			CtiManager.AddModeMenu(menu);
			MenuData.AddItems(menu,
				MenuData.MenuLeaf("設定...", () => CtiManager.OpenSetting(CtiSettingTab.Popup))
			);
		}

		/// <summary>
		/// Applies new settings to an open popup. The cached result is dropped so that
		/// SearchRecords(0) searches again for the new extractor. Then the head and foot are
		/// rebuilt, and the body is rebuilt through UpdateUi(0), which searches once more because
		/// the cache is still null.
		/// </summary>
		public void UpdateElements([NotNull] CtiSettingData setting)
		{
			_firstTelSearchResult = null;
			using (Db.BeginAccessLock())
			{
				SetCtiSetting(setting, SearchRecords(0));
			}

			MainBorder.Background = GetBackgroundBrush(_popupInfo);
			HeadStackPanel.Children.Clear();
			FootStackPanel.Children.Clear();
			CreateFixElements(setting, _popupInfo);

			BodyStackPanel.Children.Clear();
			UpdateUi(0);
		}

		/// <summary>
		/// A null search result means nothing has changed, and the body is left as it is. When
		/// records are found, one panel is made per record, up to the cap. When none are found, one
		/// panel is made for the first valid search setting with a null record, which shows as new.
		/// With no body settings, the body is not touched.
		/// </summary>
		private void UpdateUi(long lastAge)
		{
			using (Db.BeginAccessLock())
			{
				var found = false;

				var result = SearchRecords(lastAge);
				if (result != null && result.HasItem)
					found = true;

				if (result != null)
				{
					var firstSetting = _bodyDisplaySettingList.FirstOrDefault();
					if (firstSetting != null)
					{
						var overflow = false;
						var panels = new List<Panel>();

						if (found)
						{
							overflow = AddBodyPanels(result, panels);
						}
						else
						{
							var firstSearchSetting = _popupSetting.GetValidSearchSettings().FirstOrDefault();
							if (firstSearchSetting != null)
							{
								panels.Add(GetBodyPanel(firstSearchSetting, null));
							}
						}

						// The hover look is applied only when more than one record panel is shown.
						var isMulti = panels.Count > 1;
						BodyStackPanel.Children.Clear();
						foreach (var p in panels)
						{
							if (isMulti)
							{
								SetMultiRecordLook(p);
							}
							BodyStackPanel.Children.Add(p);
						}

						if (overflow)
						{
							// The notice uses the font size of the first body setting.
							var block = CreateTextBlock(
								$"見つかったレコードが{FoundRecordCountMax}個を超えます",
								(int)firstSetting.FontSize);
							block.Foreground = Brushes.BlueViolet;
							BodyStackPanel.Children.Add(block);
						}
					}
				}
			}
			_initialized = true;
		}

		/// <param name="lastAge">(使用する場合)直前の呼び出しのタイムスタンプ</param>
		[CanBeNull()]
		private CtiTelSearchResult SearchRecords(long lastAge)
		{
			if (lastAge > 0)
				_firstTelSearchResult = null;
			if (_firstTelSearchResult != null) // コンストラクタから呼ばれた場合
				return _firstTelSearchResult;

			if (_popupSetting.UseSearch)
			{
				var searchSettings = _popupSetting.GetValidSearchSettings();
				if (lastAge < Db.GetLinkTableAge(searchSettings.Select(s => s.SearchTableId).ToArray()))
				{
					return CtiTelSearchResult.Get(searchSettings, _popupInfo.TelInfo, Db);
				}
			}
			else if (!_initialized)
			{
				return new CtiTelSearchResult();
			}
			return null;
		}

		/// <summary>
		/// Gives each record panel a white background that turns transparent under the mouse,
		/// letting the window background show through on hover.
		/// </summary>
		private static void SetMultiRecordLook([NotNull] Panel panel)
		{
			panel.Background = Brushes.White;
			panel.MouseEnter += (a, b) => panel.Background = Brushes.Transparent;
			panel.MouseLeave += (a, b) => panel.Background = Brushes.White;
		}

		/// <returns>FoundRecordCountMaxを超える場合は真</returns>
		private bool AddBodyPanels([NotNull] CtiTelSearchResult result, [NotNull] List<Panel> panelList)
		{
			var count = 0;
			foreach (var rawItem in result.Items)
			{
				var table = Db.GetTable(rawItem.SearchSetting.SearchTableId);

				foreach (var recordId in rawItem.RecordIds)
				{
					if (++count > FoundRecordCountMax)
						return true;

					var record = table.GetRecord(recordId);

					panelList.Add(GetBodyPanel(rawItem.SearchSetting, record));
				}
			}
			return false;
		}

		[NotNull]
		private Panel GetBodyPanel([NotNull] SearchSetting searchSetting, [CanBeNull()] IRootRecord searchedRecord)
		{
			var panel = new StackPanel { Margin = new Thickness(0, 1, 0, 1) };
			AddElements(_popupInfo, _bodyDisplaySettingList, panel, searchSetting, searchedRecord);
			return panel;
		}

		/// <summary>
		/// Null elements are skipped. SearchResultElement keeps the first SearchResult element ever
		/// added, since it is only set while it is null.
		/// </summary>
		private void AddElements([NotNull] CtiPopupInfo info,
			[NotNull] IEnumerable<DisplaySetting> displaySettings, [NotNull] Panel panel,
			[CanBeNull()] SearchSetting searchSetting = null, [CanBeNull()] IRootRecord searchedRecord = null)
		{
			foreach (var setting in displaySettings)
			{
				var element = CreateElement(setting, info, searchSetting, searchedRecord);
				if (element == null)
					continue;
				if (setting.Kind == CtiDisplayKind.SearchResult && SearchResultElement == null)
					SearchResultElement = element;
				panel.Children.Add(element);
			}
		}

		/// <summary>
		/// The search-dependent kinds give null when search is disabled, so AddElements skips them.
		/// A kind not listed here throws.
		/// </summary>
		private UIElement CreateElement([NotNull] DisplaySetting setting, [NotNull] CtiPopupInfo info,
			[CanBeNull()] SearchSetting searchSetting, [CanBeNull()] IRootRecord searchedRecord)
		{
			var kind = setting.Kind;
			var fontSize = (int)setting.FontSize;
			switch (kind)
			{
				case CtiDisplayKind.Device:
					return CreateDest(info, fontSize);
				case CtiDisplayKind.TelNumber:
					return CreateTelNo(info, fontSize);
				case CtiDisplayKind.SearchResult:
					if (!_popupSetting.UseSearch)
						return null;
					return CreateSearchResult(info, fontSize, searchSetting, searchedRecord);
				case CtiDisplayKind.SearchResultDisplayField:
					if (!_popupSetting.UseSearch)
						return null;
					return CreateSearchResultDisplayField(info, fontSize, searchSetting, searchedRecord);
				case CtiDisplayKind.OperationButton:
					if (!_popupSetting.UseSearch)
						return null;
					return CreateOperationButton(info, fontSize, searchSetting, searchedRecord);
				case CtiDisplayKind.CustomNoticeButton:
					return CreateCustomNoticeButton(info, fontSize, searchedRecord);
				case CtiDisplayKind.DateTime:
					return CreateTextBlock(GetDateTimeString(info.CallingDateTime), fontSize);
				default:
					throw new ArgumentOutOfRangeException();
			}
		}
		
		[NotNull]
		private static Panel CreateFieldCellPanel(
			[NotNull] IRootRecord record, [NotNull] IField field, double fontSize, UiGlobal uiGlobal)
		{
			var panel = new StackPanel { Orientation = Orientation.Horizontal };
				
			var caption = CreateTextBlock($"{field.Name}：", fontSize);
			caption.VerticalAlignment = VerticalAlignment.Top;
			panel.Children.Add(caption);

			var cell = record.GetCell(field.Id);
			if (cell != null)
			{
				var stack = new StackPanel();
				
				if (!(cell is Array arr))
				{
					var element = CreateSingleValueElement(cell, field, fontSize, uiGlobal);
					if (element != null)
					{
						stack.Children.Add(element);
					}
				}
				else
				{
					foreach (var d in arr)
					{
						var element = CreateSingleValueElement(d, field, fontSize, uiGlobal);
						if (element != null)
						{
							stack.Children.Add(element);
						}
					}
				}

				panel.Children.Add(stack);
			}

			return panel;
		}

		[CanBeNull()]
		private static UIElement CreateSingleValueElement(
			[CanBeNull()] object value, [NotNull] IField field, double fontSize, [NotNull] UiGlobal uiGlobal)
		{
			if (value == null)
			{
				return null;
			}

			var str = DataStructure.Conversion.CellValueFormatter.ToStringSingle(value, field);
			var textBlock = new TextBlock { FontSize = fontSize };

			if (field.IsLink())
			{
				if (!(value is RecordId recordId))
					return null;
				if (recordId.IsEmpty)
					return null;
				
				textBlock.ToolTip = "開く";
				var hyperlink = CreateRecordLinkHyperlink(str, recordId, field, uiGlobal);
				textBlock.Inlines.Add(hyperlink);
			}
			else
			{
				var functionButton = field.FunctionButton;
				if (functionButton != FunctionButtonType.None)
				{
					textBlock.ToolTip = FunctionButtonPopup.GetFunctionName(functionButton);

					var hyperlink = CreateFunctionHyperlink(str, functionButton, uiGlobal);
					textBlock.Inlines.Add(hyperlink);
				}
				else
				{
					textBlock.Text = str;
				}
			}
			return textBlock;
		}
		
		[NotNull]
		private static Hyperlink CreateRecordLinkHyperlink(
			[NotNull] string str, RecordId recordId, [NotNull] IField field, [NotNull] UiGlobal uiGlobal)
		{
			var linkTable = uiGlobal.Db.GetTable(field.LinkInfo.LinkTableId);
			var hyperlink = new Hyperlink {Inlines = { str }};

			hyperlink.Click += (a, b) =>
			{
				uiGlobal.CardManager.Open(linkTable, recordId);
			};

			return hyperlink;
		}

		[NotNull]
		private static Hyperlink CreateFunctionHyperlink(
			[NotNull] string str, FunctionButtonType functionButton, [NotNull] UiGlobal uiGlobal)
		{
			var hyperlink = new Hyperlink {Inlines = { str }};

			hyperlink.Click += (a, b) =>
			{
				FunctionButtonPopup.RunFunction(functionButton, str, uiGlobal);
			};

			return hyperlink;
		}

		[NotNull]
		private static TextBlock CreateTextBlock([NotNull] string str, double fontSize)
		{
			return new TextBlock
			{
				Text = str,
				FontSize = fontSize,
				Margin = new Thickness(TextMarginLeft, 0, 0, 0),
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
			};
		}

		[NotNull]
		private static Infragistics.Windows.Ribbon.ButtonTool CreateButtonTool(
			[NotNull] string text, double fontSize, [NotNull] RoutedEventHandler clickHandler, [NotNull] string tips)
		{
			var button = new Infragistics.Windows.Ribbon.ButtonTool
			{
				Content = text,
				FontSize = fontSize,
				ToolTip = tips,
				HorizontalAlignment = HorizontalAlignment.Left,
				VerticalAlignment = VerticalAlignment.Center,
			};
			button.Click += clickHandler;
			return button;
		}

		[NotNull]
		private Brush GetBackgroundBrush([NotNull] CtiPopupInfo info)
		{
			var groupItem = CtiManager.FindDestGroupItem(info);
			return groupItem?.PopupBrush ?? CtiPopupManager.GetDefaultPopupBrush();
		}

		[NotNull]
		private UIElement CreateDest([NotNull] CtiPopupInfo info, double fontSize)
		{
			var groupItem = CtiManager.FindDestGroupItem(info);
			var destInfo = info.GetDestInfo(true, _uiGlobal.TelNoSplitter);
			if (groupItem != null)
			{
				RoutedEventHandler click0 = (sender, args) =>
				{
					_uiGlobal.ShowMessage(destInfo, "着信先情報");
				};
				return CreateButtonTool(groupItem.GroupName, fontSize, click0, "着信先情報表示");
			}
			else
			{
				RoutedEventHandler click1 = (sender, args) =>
				{
					var terminal = info.DestTerminal;
					var destType = info.TelInfo.CtiType;
					var destDetail = info.GetDestNormalizedDetail();
					CtiManager.OpenDestGroupDefWithNewRecord(terminal, destType, destDetail);
				};
				return CreateButtonTool(destInfo, fontSize, click1, "この着信先にグループ名を割り当てる");
			}
		}


		[NotNull]
		private UIElement CreateTelNo([NotNull] CtiPopupInfo info, double fontSize)
		{
			var telNoString = info.TelInfo.GetTelNoString(_uiGlobal.TelNoSplitter);

			if (!_popupSetting.UseHistory)
			{
				return CreateTextBlock(telNoString, fontSize);
			}

			var count = info.HistoryInfo?.RepeatCount ?? 0;

			// ReSharper disable once LocalizableElement
			var str = new StringBuilder();
			str.Append(telNoString);
			
			if (_popupInfo.TelInfo.IsNormalCall)
			{
				var l = new List<string>();
				if (count > 0)
				{
					l.Add("過去" + count + "回");
					// DateTime.MinValue stands for no known last call, and then the relative time
					// is left out.
					var latestCalled = info.HistoryInfo?.LatestCalled ?? DateTime.MinValue;
					if (latestCalled > DateTime.MinValue)
					{
						l.Add(TimeUtility.GetRelativeString(latestCalled, info.CallingDateTime, true));
					}
				}
				else
				{
					l.Add("初回");
				}

				// ReSharper disable once LocalizableElement
				str.Append(" (" + string.Join(", ", l) + ")");
			}

			return CreateButtonTool(str.ToString(), fontSize, TelNoClick, "この番号の着信履歴");
		}

		/// <summary>
		/// Opens a record list of the history table, filtered on the telephone field. It stops if
		/// the table is deleted, the field is missing, or the field cannot serve as telephone
		/// history. A normal call filters on its number; other calls filter on an empty field. The
		/// filter button is checked only if the condition was added.
		/// </summary>
		private void TelNoClick(object sender, RoutedEventArgs e)
		{
			using (Db.BeginAccessLock())
			{
				var table = Db.GetTable(_popupSetting.History.HistoryTableId);
				if (table.IsDeleted)
					return;
				var field = table.GetField(_popupSetting.History.TelFieldId);
				if (field == null)
					return;
				if (!CtiUtility.CanBeTelHistory(field))
					return;
				
				_uiGlobal.MainWindow.AddRecordListPane(table, true, content =>
				{
					var p = content as RecordListPane;
					var filterPane = p.FilterPane.RootPane;
					// Removing and adding the conditions happen inside one condition-changing
					// scope.
					using (filterPane.Context.BeginConditionChanging(false))
					{
						filterPane.RemoveAllConditions();
						var isSuccess = _popupInfo.TelInfo.IsNormalCall
							? filterPane.AddTextContainsCondition(field, _popupInfo.TelInfo.TelNo)
							: filterPane.AddTextEmptyCondition(field);
						p.FilterButton.IsChecked = isSuccess;
					}
				});
			}
		}
		
		[NotNull]
		private UIElement CreateSearchResult(
			[NotNull] CtiPopupInfo info, double fontSize, [NotNull] SearchSetting searchSetting, [CanBeNull()] IRootRecord searchedRecord)
		{
			var table = Db.GetTable(searchSetting.SearchTableId);
			var value = table.Name + "：";

			var isNew = searchedRecord == null || searchedRecord.IsDeleted;
			var caption = isNew ? "＜新規＞" : searchedRecord.GetCaptionName();
			var recordId = isNew ? RecordId.Empty : searchedRecord.Id;
			RoutedEventHandler click = (sender, args) =>
			{
				Main.CardManager.Open(table, recordId, card =>
				{
					SearchedRecordOpenAction(card, searchSetting);
				});
			};
			return CreateButtonTool(value + caption, fontSize, click, caption + "を開く");
		}
		
		/// <summary>
		/// Enters editing only when the telephone number must be added to the search field, or when
		/// an empty-id card with multiple telephone numbers enabled needs the destination group
		/// set. It stops if editing reports an error.
		/// </summary>
		private void SearchedRecordOpenAction([NotNull] ICard card, [NotNull] SearchSetting searchSetting)
		{
			using (Db.BeginAccessLock())
			{
				var viewRootRecord = card.GetViewRootRecord();
				var isShouldInput = ShouldInputTelNo(searchSetting, viewRootRecord, out var telNo, out var fieldId);
				var isUpdateDestGroup = card.RecordId.IsEmpty && CtiManager.IsMultiTelNoEnabled();
				
				if (!isShouldInput && !isUpdateDestGroup)
					return;

				using (var editing = card.Editing(null))
				{
					if (editing.IsError)
						return;

					var record = viewRootRecord.GetTargetRootRecord();
					if (isShouldInput)
					{
						record.AddValueAuto(fieldId, telNo);
					}
					if (isUpdateDestGroup)
					{
						var field = viewRootRecord.Table.GetField(searchSetting.DestGroupFieldId);
						_ctiPopupManager.SetDestGroupValue(_popupInfo, field, record);
					}
				}
			}
		}

		/// <summary>
		/// Both out values are set on every path. Returns false for a call that is not normal, for
		/// a field absent from the record's band, or when the number is already present.
		/// </summary>
		private bool ShouldInputTelNo([NotNull] SearchSetting searchSetting, [NotNull] ViewRootRecord viewRootRecord, out string telNo, out FieldId fieldId)
		{
			// コールでないならば取り消す
			if (!_popupInfo.TelInfo.IsNormalCall)
			{
				telNo = null;
				fieldId = FieldId.Empty;
				return false;
			}

			// コールなので続行
			telNo = _popupInfo.TelInfo.TelNo;

			fieldId = searchSetting.SearchFieldId;
			var record = viewRootRecord.GetTargetRootRecord();
			
			// フィールドがない、すでに入力済みならば取り消す
			if (record.Band.GetField(fieldId) == null)
				return false;
			if (record.ContainsValue(fieldId, telNo))
				return false;
			return true;
		}

		[CanBeNull()]
		private UIElement CreateSearchResultDisplayField(
			[NotNull] CtiPopupInfo info, double fontSize, [NotNull] SearchSetting searchSetting, [CanBeNull()] IRootRecord searchedRecord)
		{
			if (searchedRecord == null || searchedRecord.IsDeleted)
				return null;
			var fieldIds = searchSetting.DisplayFieldIds;
			if (fieldIds == null)
				return null;
			var table = searchedRecord.GetTable();
			var fields = fieldIds
				.Select(id => table.GetField(id))
				.Where(field => field != null).ToArray();
			if (fields.Length == 0)
				return null;

			var panel = new StackPanel();

			foreach (var field in fields)
			{
				var inner = CreateFieldCellPanel(searchedRecord, field, fontSize, _uiGlobal);
				panel.Children.Add(inner);
			}
			return panel;
		}

		[CanBeNull()]
		private UIElement CreateOperationButton([NotNull] CtiPopupInfo info, double fontSize, [NotNull] SearchSetting searchSetting, [CanBeNull()] IRootRecord searchedRecord)
		{
			var references = searchSetting.References;
			if (references == null || references.Length == 0)
				return null;
			
			var panel = new StackPanel{ Orientation = Orientation.Horizontal};
			foreach (var setting in references)
			{
				if (!setting.IsUsed)
					continue;
				
				var refTable = Db.GetTable(setting.RefTableId);
				// Per-iteration local captured by the click lambda below.
				var refSetting0 = setting;
				var searchedRecordId = searchedRecord == null || searchedRecord.IsDeleted ? RecordId.Empty : searchedRecord.Id;
				RoutedEventHandler click = (sender, args) =>
				{
					Main.CardManager.Open(refTable, RecordId.Empty, card =>
					{
						RefRecordOpenAction(card, refSetting0, searchedRecordId);
					});
				};
				panel.Children.Add(CreateButtonTool(refTable.Name, fontSize, click, refTable.Name + "の追加"));
			}

			if (panel.Children.Count <= 0)
				return null;
			return panel;
		}

		/// <summary>
		/// Up to three updates apply: link the searched record, add the telephone number for a
		/// normal call, and set the destination group for a new card. It returns before taking the
		/// lock if none of them apply.
		/// </summary>
		private void RefRecordOpenAction(
			[NotNull] ICard card, [NotNull] SearchReferenceSetting setting, RecordId searchedRecordId)
		{
			var isUpdateSearchFieldId = !setting.SearchResultFieldId.IsEmpty && !searchedRecordId.IsEmpty;
			var isUpdateTelNo = !setting.TelFieldId.IsEmpty && _popupInfo.TelInfo.IsNormalCall;
			var isUpdateDestGroup = card.RecordId.IsEmpty && CtiManager.IsMultiTelNoEnabled();
			if (!isUpdateSearchFieldId && !isUpdateTelNo && !isUpdateDestGroup)
				return;

			using (Db.BeginAccessLock())
			{
				using (var editing = card.Editing(null))
				{
					if (editing.IsError)
						return;

					var viewRootRecord = card.GetViewRootRecord();
					var record = viewRootRecord.GetTargetRootRecord();
					if (isUpdateSearchFieldId)
						record.AddValueAuto(setting.SearchResultFieldId, searchedRecordId);
					if (isUpdateTelNo)
					{
						var telNo = _popupInfo.TelInfo.TelNo;
						record.AddValueAuto(setting.TelFieldId, telNo);
					}
					if (isUpdateDestGroup)
					{
						var field = viewRootRecord.Table.GetField(setting.DestGroupFieldId);
						_ctiPopupManager.SetDestGroupValue(_popupInfo, field, record);
					}
				}
			}
		}

		[NotNull()]
		private UIElement CreateCustomNoticeButton([NotNull] CtiPopupInfo info, double fontSize, [CanBeNull()] IRootRecord searchedRecord)
		{
			var title = _extractor.ExtractByRecord(_customSetting.GetCustomNoticeButtonName(), searchedRecord);
			var command = _extractor.ExtractByRecord(_customSetting.GetMainFormatText(), searchedRecord);

			RoutedEventHandler click = (sender, args) =>
			{
				var commands = string.IsNullOrEmpty(command) ? ConstData.EmptyStrings : new[]{ command };
				_ctiPopupManager.CustomNotify(_extractor, _customSetting, commands);
				_ctiPopupManager.CustomNotifyLib(_popupInfo, _customSetting);
			};
			return CreateButtonTool(string.IsNullOrEmpty(title) ? "カスタム通知" : title, fontSize, click, command);
		}

		private bool HasFieldItemInCustomFormat()
		{
			return CtiNotifyTextExtractor.HasFieldItem(_customSetting.GetMainFormatText());
		}

		/// <summary>
		/// Date, the abbreviated day name in parentheses, and the hour without a leading zero; the
		/// day name follows the current culture.
		/// </summary>
		[NotNull]
		private static string GetDateTimeString(DateTime dateTime)
			=> dateTime.ToString("yyyy/MM/dd(ddd) H:mm");

		/// <summary>
		/// Interpolates Top linearly and clamps it at MinTop. For example, StartTop 800, LogicalTop
		/// 600 and phase 0.5 give 700. Left is always LogicalLeft.
		/// </summary>
		internal void UpdatePhase(double phase)
		{
			var newLeft = LogicalLeft;
			var newTop = Math.Max(StartTop + (LogicalTop - StartTop) * phase, MinTop);

			Left = newLeft;
			Top = newTop;
			if (!newLeft.Equals(Left) || !newTop.Equals(Top))
			{
				// 設定した値が反映されなかった場合は、後で再設定する
				Dispatcher.BeginInvoke(new Action(() =>
				{
					Left = newLeft;
					Top = newTop;
				}));
			}
		}

		/// <summary>
		/// During the slide the target position is reported, since Top is still moving; afterwards
		/// the actual Top is reported.
		/// </summary>
		internal double GetTop()
		{
			return SlidePhase < 1 ? LogicalTop : Top;
		}

		/// <summary>
		/// Hides itself. In busy mode it shows the "finished" button and marks this window busy. In
		/// shared mode it also asks CtiManager to hide the popup with this PopupId on other PCs.
		/// </summary>
		private void Hand1ButtonClick(object sender, RoutedEventArgs e)
		{
			Hand1Button.Visibility = Visibility.Collapsed;
			if (UseBusyMode)
			{
				Hand2Button.Visibility = Visibility.Visible;
				SetBusy(true);
			}

			// 共有モードならば、メリットがあるので消す
			if (Db.IsShare())
				CtiManager.SendPopupHide(PopupId);
		}

		private void Hand2ButtonClick(object sender, RoutedEventArgs e)
		{
			Hand2Button.Visibility = Visibility.Collapsed;
			SetBusy(false);
		}

		/// <summary>
		/// Notifies the manager after every change so it can recompute the overall busy status.
		/// </summary>
		private void SetBusy(bool busy)
		{
			IsBusy = busy;
			_ctiPopupManager.UpdataBusyStatus();
		}

		/// <summary>
		/// Unlike SetBusy, this resets the state without notifying the manager.
		/// </summary>
		public void ClearBusyMode()
		{
			Hand2Button.Visibility = Visibility.Collapsed;
			IsBusy = false;
		}

		/// <summary>
		/// Forwards to the manager, passing this window.
		/// </summary>
		private void PopupOpenCompleted(object sender, EventArgs e)
		{
			_ctiPopupManager.PopupOpenCompleted(this);
		}
	}
}
