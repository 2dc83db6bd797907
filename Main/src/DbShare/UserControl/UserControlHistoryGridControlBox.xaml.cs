/*
 * A toolbar for a history grid: two buttons jump to the first or last record of the given grid,
 * and SetCount shows how many operations are listed.
 */
using System.Windows;
using System.Windows.Controls;
using Infragistics.Windows.DataPresenter;
using UtilitiesLib.Basic;

namespace Main.DbShare.UserControl
{
    /// <summary>
    /// UserControlHistoryGridControlBox.xaml の相互作用ロジック
    /// </summary>
    public partial class UserControlHistoryGridControlBox
    {
        public UserControlHistoryGridControlBox(XamDataGrid dataGrid)
        {
            InitializeComponent();

            FirstButton.Click += (a, b) => DataPresenterCommands.RecordFirstOverall.Execute(null, dataGrid);
            LastButton.Click += (a, b) => DataPresenterCommands.RecordLastOverall.Execute(null, dataGrid);
        }

        public void SetCount(int total, int visible)
        {
            // When every record is visible only the total is shown; with 1200 total and 35
            // visible, the text is the visible count, a slash, then the total.
            var t = total == visible ? null : StringUtility.ToCommaString(visible) + " / ";

            CountTextBlock.Text = t + StringUtility.ToCommaString(total) + " 操作";
        }
    }
}
