/*
 * Modal dialog for editing a band's filter condition. The constructor binds the condition pane to
 * the band's table and loads the given condition under the database access lock. OK reads the
 * edited condition back under the same lock, stores it in ResultCondition and closes with a true
 * result.
 */
using System;
using System.Windows;
using DataStructure;
using UiSupporting;
using UiSupporting.ConditionFormula;

namespace Main.Output.Mapping
{
    public partial class FilterSettingWindow : Window
    {
        private readonly UiGlobal _uiGlobal;

        private IDatabase Db => _uiGlobal.Db;

        public ConditionBundle ResultCondition { get; private set; }

        public FilterSettingWindow(UiGlobal uiGlobal, IBand band, ConditionBundle condition)
        {
            InitializeComponent();
            _uiGlobal = uiGlobal;
            
            ConditionFormulaPane.Setup(uiGlobal, band.GetTable(), () => band.Id, null, false);
            using (Db.BeginAccessLock())
            {
                // A condition without a saving formula is passed as null.
                ConditionFormulaPane.DataToControls(condition?.GetSavingFormula() != null ? condition : null);
            }

            OkButton.Click += OkButtonClick;
        }

        private void OkButtonClick(object sender, RoutedEventArgs e)
        {
            try
            {
                using (Db.BeginAccessLock())
                {
                    ResultCondition = ConditionFormulaPane.GetCondition();
                }
            }
            catch (InvalidOperationException error)
            {
                // When GetCondition throws, its message is shown and the dialog stays open,
                // leaving ResultCondition unchanged.
                _uiGlobal.ShowMessage(error.Message, null, MessageBoxButton.OK, null);
                return;
            }

            // Callers should read ResultCondition only after a true dialog result.
            DialogResult = true;
            Close();
        }
    }
}
