/*
 * Takes IME mode and map URLs from the wrapped GlobalSettingManager but reports every field as
 * visible, bypassing the manager's long-text hiding.
 */
using DataStructure;
using System.Windows;
using UiSupporting;
using UiSupporting.UiUtilities;

namespace Main.Settings
{
    class AllFieldVisibleSetting : IGlobalSetting, IImeOptionSetting
    {
        private readonly GlobalSettingManager _globalSettingManager;

        public bool UseImeAutoMode => _globalSettingManager.UseImeAutoMode;

        public AllFieldVisibleSetting(GlobalSettingManager globalSettingManager)
        {
            _globalSettingManager = globalSettingManager;
        }

        public Visibility GetDefaultVisibility(IField field)
        {
            return Visibility.Visible;
        }

        public string GetMapUrl(string text)
        {
            return _globalSettingManager.GetMapUrl(text);
        }
    }
}
