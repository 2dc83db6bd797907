/*
 * Carries a validation failure from a settings tab: its message, the tab to show and an optional
 * input element. Process switches the window to that tab, shows the message with an OK button,
 * then moves keyboard focus to the element.
 */
using System;
using System.Windows;
using System.Windows.Input;
using UiSupporting;

namespace Main.Cti.Setting
{
    public class CtiSettingErrorException : Exception
    {
        public CtiSettingTab ErrorTab { get; private set; }
        public IInputElement? ErrorElement { get; private set; }

        public CtiSettingErrorException(string msg, CtiSettingTab errorTab, IInputElement? errorElement) : base(msg)
        {
            ErrorTab = errorTab;
            ErrorElement = errorElement;
        }

        public void Process(UiGlobal uiGlobal, CtiSettingWindow? ctiSettingWindow = null)
        {
            ctiSettingWindow?.SetActive(ErrorTab);

            _ = uiGlobal.ShowMessage(Message, null, MessageBoxButton.OK, null);

            if (ErrorElement is not null) Keyboard.Focus(ErrorElement);
        }
    }
}
