/*
 * Remembers whether the popup was open when Busy was called; the popup's Closed event clears that
 * mark. CanShow runs the hide action while the mark is set, and then returns true only if the mark
 * has been cleared since.
 */
using System;
using System.Windows.Controls.Primitives;

namespace UiSupporting.UiUtilities {
    /// <summary>
    /// ポップアップメニューの開閉管理用の状態クラス。
    /// </summary>
    public class PopupState {
        public PopupState(Popup popup, Action hideAction) {
            _popup = popup;
            _hideAction = hideAction;
            popup.Closed += (a, b) => _isBusy = false;
        }

        private readonly Popup _popup;
        private readonly Action _hideAction;
        bool _isBusy;

        public void Busy() {
            if (_popup.IsOpen) {
                _isBusy = true;
            }
        }

        public bool CanShow() {
            if (_isBusy) {
                _hideAction();
            }
            return !_isBusy;
        }
    }
}
