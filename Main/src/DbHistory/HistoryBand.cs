using DataStructure;
using UiSupporting;
using UiSupporting.DataGrid;

namespace Main.DbHistory
{
}
