/*
 * Hosts a DemoDataSelector in the window's DemoStackPanel. The window closes itself once a demo is
 * chosen or Escape is pressed.
 */
using System;
using System.Windows.Input;

namespace Main.DbCreation {
    /// <summary>
    /// DemoTypeSelectorWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class DemoTypeSelectorWindow {
        private readonly DemoDataSelector _demoDataSelector;
        private readonly Action<DemoDataSelector.Demo> _selectAction;
        
        public DemoTypeSelectorWindow(Action<DemoDataSelector.Demo> selectAction) {
            InitializeComponent();
            _selectAction = selectAction;
            // InitializeComponent must run first so DemoStackPanel exists; Update then fills it
            // before the window is shown.
            _demoDataSelector= new DemoDataSelector(DemoStackPanel,DemoSelected);
            _demoDataSelector.Update();
            
            KeyDown += (sender, args) => {
                if(args.Key == Key.Escape) {
                    Close();
                }
            };
        }
        
        private void DemoSelected(DemoDataSelector.Demo demo) {
            // The caller's action runs before Close, while the window is still open; Escape closes
            // without calling it.
            _selectAction.Invoke(demo);
            Close();
        }
    }
}
