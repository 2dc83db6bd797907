using DataStructure;
using System;
using System.Windows;
using System.Windows.Input;

namespace UiSupporting.UiUtilities {
    public static class ImeUtility {
        /// <summary>
        /// Imeの状態を確定させます。
        /// </summary>
        /// <param name="window"></param>
        public static void CommitInput(Window window) {
            // Only acts when the focused element is inside this window and has the input method
            // on.
            if (!(Keyboard.FocusedElement is DependencyObject obj)) {
                return;
            }
            if (!window.IsKeyboardFocusWithin) {
                return;
            }
            if (!InputMethod.GetIsInputMethodEnabled(obj)) {
                return;
            }
            // Turning the input method off and on again commits any pending composition text.
            InputMethod.SetIsInputMethodEnabled(obj, false);
            InputMethod.SetIsInputMethodEnabled(obj, true);
        }

        /// <summary>
        /// IMEの設定を追加します。
        /// </summary>
        public static void SetImeProperty(DependencyObject obj, IField field, IImeOptionSetting option) {
            // With Default mode and auto IME control turned off, the element is left untouched.
            if (field.ImeMode == ImeMode.Auto && option != null && !option.UseImeAutoMode) {
                // IME制御設定が有効でない
                return;
            }
            try {
                // Applies the settings straight to the element as local values.
                SetImeAction(field, obj.SetValue);
            } catch (Exception e) {
                // ここで処理しないと大量のダイアログが出て収集がつかなくなる
                UiDefs.WriteErrorLog("ImeUtility.SetImeProperty error", e);
            }
        }

        /// <summary>
        /// IMEの設定をクリアします。
        /// </summary>
        public static void ClearImeProperty(DependencyObject obj) {
            // Clears only the two properties SetImeAction can set.
            obj.ClearValue(InputMethod.PreferredImeStateProperty);
            obj.ClearValue(InputMethod.PreferredImeConversionModeProperty);
        }

        /// <summary>
        /// IMEの設定をスタイルに追加します。
        /// </summary>
        public static void SetImeStyle(this Style style, IField field) {
            // Same mapping as SetImeProperty, but as style setters, so it applies to every element
            // using the style.
            Action<DependencyProperty, object> action = (prop, value) => style.Setters.Add(new Setter(prop, value));
            SetImeAction(field, action);
        }

        private static void SetImeAction(IField field, Action<DependencyProperty, object> action) {
            var mode = field.GetRealImeMode();

            // Each mode sets the IME state, and the conversion mode too where one is needed;
            // Default and Inherit set nothing; any other value throws.
            switch (mode) {
            case ImeMode.ImeOn:
                action(InputMethod.PreferredImeStateProperty, InputMethodState.On);
                break;
            case ImeMode.ImeOff:
                action(InputMethod.PreferredImeStateProperty, InputMethodState.Off);
                break;
            case ImeMode.Hiragana:
                action(InputMethod.PreferredImeStateProperty, InputMethodState.On);
                action(InputMethod.PreferredImeConversionModeProperty, ImeConversionModeValues.Native | ImeConversionModeValues.FullShape);
                break;
            case ImeMode.ZenkakuKatakana:
                action(InputMethod.PreferredImeStateProperty, InputMethodState.On);
                action(InputMethod.PreferredImeConversionModeProperty, ImeConversionModeValues.Katakana | ImeConversionModeValues.FullShape);
                break;
            // Half-width katakana uses Native without FullShape, unlike the full-width modes.
            case ImeMode.HankakuKatakana:
                action(InputMethod.PreferredImeStateProperty, InputMethodState.On);
                action(InputMethod.PreferredImeConversionModeProperty, ImeConversionModeValues.Native | ImeConversionModeValues.Katakana);
                break;
            case ImeMode.ZenkakuAlphanumeric:
                action(InputMethod.PreferredImeStateProperty, InputMethodState.On);
                action(InputMethod.PreferredImeConversionModeProperty, ImeConversionModeValues.FullShape | ImeConversionModeValues.Alphanumeric);
                break;
            case ImeMode.HankakuAlphanumeric:
                action(InputMethod.PreferredImeStateProperty, InputMethodState.On);
                action(InputMethod.PreferredImeConversionModeProperty, ImeConversionModeValues.Alphanumeric);
                break;
            default:
                throw new ArgumentOutOfRangeException();
            case ImeMode.Auto:
            case ImeMode.None:
                // 何もしない
                break;
            }
        }
    }
}
