using DataStructure;
using UiSupporting;

namespace Main.FileExchange.Import
{
}
