using DataStructure;
using UiSupporting;

namespace Main.Output.Mapping
{
}
