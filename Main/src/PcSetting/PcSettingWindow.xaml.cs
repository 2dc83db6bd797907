/*
 * Settings window that lists three panes in a tree, shows only the pane of the active node, and
 * stores every pane's settings in one JSON file in the user data folder. Panes are initialized
 * hidden and filled from the loaded file. On OK each pane is checked in turn: the first failing
 * pane is selected and its message is shown. Otherwise all panes write into one content object,
 * which is saved and applied to browser access. Every read and write of the file holds the user
 * data mutex.
 */
using System;
using System.Linq;
using System.Windows;
using UiSupporting;
using Infragistics;
using System.IO;
using System.Windows.Controls;
using System.Windows.Threading;
using UtilitiesLib.Basic;
using UtilitiesLib.Net;

namespace Main.PcSetting
{
	/// <summary>
	/// システム設定画面、Windows専用
	/// </summary>
	public partial class PcSettingWindow
	{
		private readonly UiGlobal _uiGlobal;
		private readonly IPcSettingPane[] _settingPanes;

		public PcSettingWindow(UiGlobal uiGlobal, string? paneDisplayName = null, UsageMessageType? messageType = null)
		{
			InitializeComponent();

			_uiGlobal = uiGlobal;
			// This order sets both the tree order and the order in which panes are checked on OK.
			_settingPanes = new IPcSettingPane[] { CardSetting, BrowserSetting, MessageSuppression };

			var content = LoadContent();
			// The help link is hidden when no browser settings have been saved yet.
			if (content?.Browser == null)
			{
				UsageHelpLink.Visibility = System.Windows.Visibility.Collapsed;
			}
			else
			{
				UsageHelpLink.SetAction(() => uiGlobal.JumpWebPage("https://www.app-vendor.example/_app_setting/"));
			}

			// ReSharper disable once StringLiteralTypo
			SetLayout(DataTree.GlobalNodeLayouts);
			// SetLayout must add its layout first so the tree shows each node's DisplayName.
			DataTree.ItemsSource = _settingPanes.Select(pane => new PcSettingViewNode(pane)).ToArray();

			// Panes start hidden, and DataTreeActiveNodeChanged later makes the active one
			// visible.
			ProcessAllPanes(InitializePane);
			DataTree.ActiveNodeChanged += DataTreeActiveNodeChanged;

			OkButton.Click += OkButtonClick;
			CancelButton.Click += (_, _) => Close();

			// Waits for Loaded so that the tree nodes and pane layout exist before a node is
			// activated.
			Loaded += (_, _) => ActivateNode(paneDisplayName, messageType);

			UpdateControls(content);
		}

		private void InitializePane(IPcSettingPane pane)
		{
			pane.Initialize(_uiGlobal);
			pane.Visibility = Visibility.Hidden;
			(pane as FrameworkElement)!.VerticalAlignment = VerticalAlignment.Top;
		}

		/// <summary>
		/// With no name the first node becomes active. An unknown name activates nothing, but the
		/// message step still runs.
		/// </summary>
		private void ActivateNode(string? paneDisplayName, UsageMessageType? messageType)
		{
			// この後のレイアウト完了を待たないとScrollViewer内の座標を取得出来ないので、優先度を遅く実行する
			Dispatcher.BeginInvoke(new Action(() =>
			{
				// アクティブにするパネルを決定する(指定されていない場合は最初のパネルをアクティブにする)
				var node = paneDisplayName == null ? DataTree.Nodes.First() : FindTreeNode(paneDisplayName);
				if (node != null)
				{
					node.IsActive = true;
					node.IsSelected = true;
				}

				if (messageType != null)
				{
					// メッセージが指定されている場合
					var textBlock = MessageSuppression.SetActiveMessage(messageType.Value);
					if (textBlock != null)
					{
						// メッセージ欄を画面内に表示する
						// ※ 表示出来ていない場合、パネル内にスクロールバーが表示される
						var point = textBlock.TranslatePoint(new Point(0d, textBlock.ActualHeight), ContentGrid);
						var offset = point.Y - ContentScrollViewer.ViewportHeight;
						// No scrolling happens when the text already fits inside the viewport.
						if (offset > 0d)
						{
							ContentScrollViewer.ScrollToVerticalOffset(offset);
						}
					}
				}
			}), DispatcherPriority.Loaded);
		}

		private static void SetLayout(Infragistics.Controls.Menus.GlobalNodeLayoutCollection layouts)
		{
			// ReSharper disable once StringLiteralTypo
			const string templateKey = "ItemLayout";
			const string targetType = nameof(PcSettingViewNode);
			// ReSharper disable once StringLiteralTypo
			const string displayPath = "DisplayName";

			layouts.Add(new Infragistics.Controls.Menus.NodeLayout()
			{
				Key = templateKey,
				DisplayMemberPath = displayPath,
				TargetTypeName = targetType
			});
		}

		private void ProcessAllPanes(Action<IPcSettingPane> action)
		{
			foreach (var pane in _settingPanes)
			{
				action(pane);
			}
		}

		/// <summary>
		/// Only the pane of the new node becomes Visible. The others are Collapsed, so, unlike the
		/// Hidden state set at startup, they take up no layout space.
		/// </summary>
		private void DataTreeActiveNodeChanged(object? sender, Infragistics.Controls.Menus.ActiveNodeChangedEventArgs e)
		{
			var data = e.NewActiveTreeNode.Data;
			if (data is PcSettingViewNode viewNode)
			{
				ProcessAllPanes(pane => pane.Visibility = pane == viewNode.Pane ? Visibility.Visible : Visibility.Collapsed);
			}
		}

		private void UpdateControls(PcSettingContent? content)
		{
			ProcessAllPanes(pane => pane.UpdateControls(content));
		}

		/// <summary>
		/// Every pane writes its own part into the same content object, using the check context
		/// filled during OkButtonClick.
		/// </summary>
		private PcSettingContent GetContent(PcSettingCheckContext checkContext)
		{
			var content = new PcSettingContent();
			ProcessAllPanes(pane => pane.GetContent(content, checkContext));
			return content;
		}

		private static string GetPcSettingPath()
		{
			return Path.Combine(Data.AppData.UserDataDir, "pc_setting.json");
		}

		/// <summary>
		/// The result can be null, which callers treat as no saved settings.
		/// </summary>
		internal static PcSettingContent? LoadContent()
		{
			var path = GetPcSettingPath();

			using (Data.AppData.UserDataMutex.Lock())
			{
				var pcSettingContent = JsonUtility.LoadObject<PcSettingContent>(path);
				return pcSettingContent;
			}
		}

		private static void SaveContent(PcSettingContent content)
		{
			var path = GetPcSettingPath();

			using (Data.AppData.UserDataMutex.Lock())
			{
				JsonUtility.SaveObject(content, path);
			}
		}

		/// <summary>
		/// ブラウザーの種類を保存する
		/// </summary>
		internal static void UpdateBrowserType(BrowserType type)
		{
			// Loads, changes and saves under one lock, so other holders of the mutex can't write
			// in between. A missing file or Browser section is created first.
			var path = GetPcSettingPath();

			using (Data.AppData.UserDataMutex.Lock())
			{
				var pcSettingContent = JsonUtility.LoadObject<PcSettingContent>(path) ?? new PcSettingContent();

				pcSettingContent.Browser ??= new PcSettingBrowserContent();

				pcSettingContent.Browser.Type = type;

				JsonUtility.SaveObject(pcSettingContent, path);
			}
		}

		/// <summary>
		/// ブラウザーの表示設定を保存する
		/// </summary>
		internal static void UpdateBrowserSetting(BrowserSetting browserSetting)
		{
			// Follows the same load-change-save pattern under the lock as UpdateBrowserType, but
			// copies the whole browser setting.
			var path = GetPcSettingPath();

			using (Data.AppData.UserDataMutex.Lock())
			{
				var pcSettingContent = JsonUtility.LoadObject<PcSettingContent>(path) ?? new PcSettingContent();

				pcSettingContent.Browser ??= new PcSettingBrowserContent();

				pcSettingContent.Browser.Set(browserSetting);

				JsonUtility.SaveObject(pcSettingContent, path);
			}
		}

		/// <summary>
		/// Checking stops at the first pane that returns a message. In that case nothing is saved
		/// and the window stays open.
		/// </summary>
		private void OkButtonClick(object sender, RoutedEventArgs e)
		{
			var checkContext = new PcSettingCheckContext();
			foreach (var pane in _settingPanes)
			{
				var s = pane.CheckSetting(checkContext);
				if (s != null)
				{
					var node = FindTreeNode(pane.DisplayName);
					if (node != null)
					{
						node.IsActive = true;
						node.IsSelected = true;
					}

					_uiGlobal.ShowMessage(s, Title);

					return;
				}
			}

			var content = GetContent(checkContext);
			SaveContent(content);

			// Relies on a pane having filled Browser during GetContent. The saved settings take
			// effect at once, without a restart.
			_uiGlobal.BrowserAccess.Setting = content.Browser!.GetBrowserSetting();

			Close();
		}

		private Infragistics.Controls.Menus.XamDataTreeNode? FindTreeNode(string displayName)
		{
			foreach (var node in DataTree.Nodes)
			{
				if (node.Data is PcSettingViewNode viewNode && viewNode.DisplayName == displayName)
				{
					return node;
				}
			}

			return null;
		}
	}
}
