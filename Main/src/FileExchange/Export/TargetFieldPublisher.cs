using CommonData;
using DataStructure;
using UiSupporting;

namespace Main.FileExchange.Export
{
}
