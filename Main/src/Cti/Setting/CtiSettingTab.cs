/*
 * Tabs of the CTI settings screen, with None for no selected tab.
 */
using System.Windows;
using CommonData;
using DataStructure;
using Main.Cti.Setting.Popup;
using Main.Cti.Setting.Popup.Search;
using UiSupporting;

namespace Main.Cti.Setting
{
    public enum CtiSettingTab
    {
        None,
        Device,
        Popup,
        Custom,
    }
}
