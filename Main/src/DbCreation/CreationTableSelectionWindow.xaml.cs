/*
 * First wizard step, where the user picks which predefined tables the new database gets. The
 * constructor creates a DbCreationData for the default local database folder and binds it as the
 * DataContext. Checkbox edits and demo presets therefore write into the same object, which Next
 * passes to DbCreationFinalWindow through the shared transition stack.
 */
using System.Windows;
using System.Windows.Controls;
using UiSupporting;
using UiSupporting.UiUtilities;
using WindowTransitionStack = UiSupporting.UiUtilities.WindowTransitionStack;

namespace Main.DbCreation
{
	/// <summary>
	/// CreationTableSelectionWindow.xaml の相互作用ロジック
	/// </summary>
	public partial class CreationTableSelectionWindow : Window
	{
		public CreationTableSelectionWindow( UiGlobal uiGlobal, WindowTransitionStack windowTransitionStack )
		{
			InitializeComponent();

			_uiGlobal = uiGlobal;
			_windowTransitionStack = windowTransitionStack;

			var folder = DbCreator.GetOrCreateDefaultLocalDbFolder();
			DataContext = _data = DbCreationWindow.CreateData( folder );

			ShopHelpLink.SetHelp( "複数の拠点で顧客情報を共有する時、拠点を切り分けたい場合や、\n" +
		   						  "CTIシステムで複数の電話番号を切り分けたい場合に利用して下さい。" );

			Loaded += WindowLoaded;
			DemoSettingButton.Click += DemoSettingButtonClick;
			BackButton.Click += ( _, _ ) => windowTransitionStack.Back();
			NextButton.Click += NextButtonClick;
			CancelButton.Click += ( _, _ ) => Close();
		}

		private readonly UiGlobal _uiGlobal;
		private readonly WindowTransitionStack _windowTransitionStack;
		private readonly DbCreationData _data;

		private void WindowLoaded( object? sender, RoutedEventArgs e )
		{
			// Unsubscribes first, so checkbox setup runs only on the first load.
			Loaded -= WindowLoaded;

			MainPanel.TraverseElement<CheckBox>( control => ControlUtility.SetupCheckBox( control ) );
		}

		private void DemoSettingButtonClick( object? sender, RoutedEventArgs e )
		{
			var selectWindow = new DemoTypeSelectorWindow( DemoSelected ) { Owner = this, WindowStartupLocation = WindowStartupLocation.CenterOwner };
			selectWindow.ShowDialog();
		}

		private void DemoSelected( DemoDataSelector.Demo demo )
		{
			DemoData.SetupData( _data, demo.DemoType, demo.IsMultiShop );
			// Raised after SetupData fills in the preset, so that the bound controls show the new
			// values.
			_data.NotifyPropertyChanged();
		}

		private void NextButtonClick( object? sender, RoutedEventArgs e )
		{
			// A new final window is built on each click from the current contents of _data.
			var finalWindow = new DbCreationFinalWindow( _uiGlobal, _windowTransitionStack, transactionHolder: null, _data );
			_windowTransitionStack.OpenWindow( finalWindow );
		}
	}
}
