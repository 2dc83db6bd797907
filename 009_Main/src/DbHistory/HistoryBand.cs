using DataStructure;
using UiSupporting;
using UiSupporting.DataGrid;
using UiSupporting.DataGrid.Processing;

namespace Main.DbHistory
{
}
