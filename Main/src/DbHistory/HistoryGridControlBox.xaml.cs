/*
 * Control bar for a history grid: two buttons jump to the first and last record of the given
 * XamDataGrid, and SetCount shows the backup count.
 */
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using UtilitiesLib.Basic;

namespace Main.DbHistory
{
    /// <summary>
    /// HistoryGridControlBox.xaml に対するインタラクション ロジック
    /// </summary>
    public partial class HistoryGridControlBox : UserControl
    {
        public HistoryGridControlBox(XamDataGrid dataGrid)
        {
            InitializeComponent();
            FirstButton.Click += (a, b) => DataPresenterCommands.RecordFirstOverall.Execute(null, dataGrid);
            LastButton.Click += (a, b) => DataPresenterCommands.RecordLastOverall.Execute(null, dataGrid);
        }

        public void SetCount(int total, int visible, int? max)
        {
            // The "visible / " part appears only when a filter hides rows, and the maximum only
            // when one is given, e.g. 30 of 120 with max 500 gives "30 / 120 バックアップ (最大:500)"
            // after ToCommaString formatting.
            var prefix = total != visible ? visible.ToCommaString() + " / " : null;
            var postfix = max != null ? " (最大:" + max.Value.ToCommaString() + ")" : null;
            CountTextBlock.Text = prefix + total.ToCommaString() + " バックアップ" + postfix;
        }
    }
}
