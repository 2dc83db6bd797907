using System.Collections.Concurrent;
using System.Windows;
using DataStructure;
using UiSupporting;

namespace Main.Cti
{
}
