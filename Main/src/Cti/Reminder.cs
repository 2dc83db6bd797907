using System.Net.Mail;
using System.Net.Mime;
using System.Windows;
using DataStructure;
using UiSupporting;

namespace Main.Cti
{
}
