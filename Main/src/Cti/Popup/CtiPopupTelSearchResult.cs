/*
 * Phone number search outcome; None and NoSearch are separate states.
 */
using System.Windows;
using System.Windows.Threading;
using CommonData;
using DataStructure;
using UiSupporting;

namespace Main.Cti.Popup
{
    public enum CtiPopupTelSearchResult
    {
        None,
        Found,
        NotFound,
        NoSearch,
    }
}
