using System;
using System.Windows;
using Main.Data;
using UiSupporting;

namespace Main.Output.Management
{
	/// <summary>
	/// 出力テンプレート管理。登録されている出力テンプレートの一覧から、作成・編集・名前の変更・削除を行う。
	/// </summary>
	public partial class OutputTemplateManagementWindow : Window
	{
		private readonly UiGlobal _uiGlobal;
		private readonly OutputTemplateViewTable _viewTable = new OutputTemplateViewTable();

		/// <summary>
		/// Looked up through the container on every access.
		/// </summary>
		private OutputManager OutputManager => _uiGlobal.Container<MainContainer>().OutputManager;

		/// <summary>
		/// Null when nothing is selected or the item is not an OutputTemplateViewRecord.
		/// </summary>
		private OutputTemplateData SelectedTemplateData => (TemplateListView.SelectedItem as OutputTemplateViewRecord)?.TemplateData;

		public OutputTemplateManagementWindow(UiGlobal uiGlobal)
		{
			this.InitializeComponent();
			_uiGlobal = uiGlobal;

			TemplateListView.ItemsSource = _viewTable;
			this.UpdateList();

			// Templates changed here or by another user (shared settings) show at once.
			EventHandler itemChanged = (a, b) => Dispatcher.BeginInvoke(new Action(this.UpdateList));
			OutputManager.ItemChanged += itemChanged;
			// Unsubscribing on close stops the manager from refreshing a closed window and from
			// holding a reference to it.
			this.Closed += (a, b) => OutputManager.ItemChanged -= itemChanged;

			NewButton.Click += async (a, b) => await OutputManager.NewTemplate(_uiGlobal, this, null, null);
			EditButton.Click += async (a, b) =>
			{
				var data = this.GetSelected();
				if (data != null) await OutputManager.EditTemplate(_uiGlobal, this, data, null);
			};
			RenameButton.Click += async (a, b) =>
			{
				var data = this.GetSelected();
				if (data != null) await OutputManager.RenameTemplate(_uiGlobal, this, data);
			};
			DeleteButton.Click += async (a, b) =>
			{
				var data = this.GetSelected();
				if (data == null) return;
				if (_uiGlobal.ShowMessage($"「{data.DisplayName}」を削除しますか？", Title, MessageBoxButton.OKCancel) != MessageBoxResult.OK) return;
				// A null result means the delete succeeded. Otherwise the returned text is shown.
				var error = await OutputManager.DeleteLayoutContent(data.Id);
				if (error != null) _uiGlobal.ShowMessage(error, Title);
			};
			CloseButton.Click += (a, b) => this.Close();
		}

		/// <summary>
		/// Prompts for a selection when none exists and returns null. Callers then just stop.
		/// </summary>
		private OutputTemplateData GetSelected()
		{
			var data = SelectedTemplateData;
			if (data == null) _uiGlobal.ShowMessage("テンプレートを選択してください。", Title);
			return data;
		}

		private void UpdateList()
		{
			_viewTable.Update(OutputManager.GetTemplateDataList());
		}
	}
}
