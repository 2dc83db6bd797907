/*
 * A dialog for viewing or editing a share space's permission group, plus its database permissions
 * when DB data exists. The constructor fills the name box and the space pane, and fills the DB
 * pane only when hasDbData is set. OK writes the name back and commits the panes only when editing
 * is allowed. Callers read the results through SpaceContent and DbContent.
 */
using System;
using System.Windows;
using Main.Data;
using WebApiCommon.ShareSpace;
using WebApiCommon.ShareSpace.Permissions;

namespace Main.DbShare.Permissions {
	public partial class PermissionsSettingWindow {
		private readonly UiSupporting.UiGlobal _uiGlobal;
		private readonly bool _canEdit;
		private readonly bool _hasDbData;

		public SpacePermissionsContent SpaceContent {
			get { return SpacePane.SpaceContent; }
		}

		public DbPermissionsContent DbContent {
			get { return DbPane.DbContent; }
		}

		public PermissionsSettingWindow(
			UiSupporting.UiGlobal uiGlobal, SpaceId spaceId, ShareSpaceProperty spaceProperty, 
			bool useDefault, bool canEdit, bool hasDbData, bool isDbContentsActive, 
			SpacePermissionsContent spaceContent, DbPermissionsContent dbContent, 
			SpacePermissionsContent defaultSpaceContent, DbPermissionsContent defaultDbContent) {
			InitializeComponent();

			_uiGlobal = uiGlobal;
			_canEdit = canEdit;
			_hasDbData = hasDbData;

			// Stays null when editing is allowed. In read-only mode both panes get a callback that
			// shows a message naming the group.
			Action showErrorMessage = null;
			if (!canEdit) {
				NameTextBox.IsReadOnly = true;
				ItemDescTextBlock.Visibility = Visibility.Collapsed;
				showErrorMessage = () => _uiGlobal.ShowMessage("「" + spaceContent.Name + "」の設定は変更出来ません。変更するにはまず、アクセス権グループを複製ボタンで複製して下さい。", Title, MessageBoxButton.OK, null);
			}

			NameTextBox.Text = spaceContent.Name ?? "";

			SpacePane.SetContent(uiGlobal, spaceId, spaceProperty, spaceContent, defaultSpaceContent, useDefault, showErrorMessage);

			if (hasDbData) {
				UsageBorder.Visibility = Visibility.Collapsed;

				// With no DB content supplied, an empty one carrying the space content's Id is
				// created, so the DB pane still has content to show.
				if (dbContent == null) {
					dbContent = new DbPermissionsContent { Id = spaceContent.Id };
				}

				DbPane.SetContent(uiGlobal, uiGlobal.Container<MainContainer>(), dbContent, defaultDbContent, useDefault, showErrorMessage);

				if (isDbContentsActive) {
					MainTabControl.SelectedItem = DbTabItem;
				}
			} else {
				UsageBorder.Visibility = Visibility.Visible;
			}

			OkButton.Click += OkButtonClick;
		}

		private void OkButtonClick(object sender, RoutedEventArgs e) {
			// In read-only mode nothing is written back and DialogResult stays unset, so OK
			// behaves like cancel.
			if (_canEdit) {
				SpaceContent.Name = NameTextBox.Text;

				SpacePane.Done();

				// The DB pane was only filled when hasDbData was set, so it is only committed in
				// that case.
				if (_hasDbData) {
					DbPane.Done();
				}

				DialogResult = true;
			}

			Close();
		}
	}
}
