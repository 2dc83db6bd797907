/*
 * Disables an element for the length of an operation and can show a wait cursor on another
 * element. Disposing the IDisposable from Lock undoes both, then runs the optional final action.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using UtilitiesLib;

namespace UiSupporting.UiUtilities {
    /// <summary>
    /// 演算中は画面がロックされるようにするため
    /// </summary>
    public class UiLocker {
        private readonly UIElement _element;
        private readonly Action _finalAction;
        private readonly FrameworkElement _waitingElement;


        /// <summary>
        /// Reads the element's own flag, so an element disabled by other code also counts as
        /// locked.
        /// </summary>
        public bool IsLocked => !_element.IsEnabled;

        /// <summary>
        /// UiLockerのインスタンスを取得する。
        /// </summary>
        /// <param name="element">ロックしたいエレメント</param>
        /// <param name="finalAction">ロック解除時に実行したいアクション</param>
        /// <param name="waitingElement">待ちマークを表示したいエレメント</param>
        public UiLocker(UIElement element, Action finalAction = null, FrameworkElement waitingElement = null) {
            _element = element;
            _finalAction = finalAction;
            _waitingElement = waitingElement;
        }

        public IDisposable Lock() {
            _element.IsEnabled = false;                           // ユーザー操作禁止

            // Captured on each call, so disposing restores this call's cursor. With nested locks,
            // the first disposal already re-enables the element.
            Cursor oldCursor = _waitingElement?.Cursor;
            if (_waitingElement != null) {
                _waitingElement.Cursor = Cursors.Wait;          // ユーザー操作禁止（カーソル表示）
            }

            return new Disposer(() => {
                _element.IsEnabled = true;                        // ユーザー操作可能

                if (_waitingElement != null) {
                    _waitingElement.Cursor = oldCursor;       // ユーザー操作可能（カーソルの表示を戻す）
                }
                _finalAction?.Invoke();
            });
        }
    }
}
