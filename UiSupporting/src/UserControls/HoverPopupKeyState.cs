/*
 * Watches the Shift keys through a keyboard hook and passes each change between pressed and
 * released to the registered popup listeners on the dispatcher. Repeated key-downs with no change
 * in state are dropped. The listener set is guarded by a lock, and a copy is posted so the
 * listeners run on the dispatcher outside the lock. HidePopup acts as a press followed by a
 * release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using UiSupporting.UiUtilities;

namespace UiSupporting.UserControls
{

    public class HoverPopupKeyState
    {

        /// <summary>
        /// Last state sent out; ProcessHideKey compares against it so auto-repeated KeyDown events
        /// are ignored.
        /// </summary>
        public bool IsHideKeyOn { get; private set; }
        
        private readonly HashSet<IHoverPopupKeyStateListener> _popupSet
            = new HashSet<IHoverPopupKeyStateListener>();

        private readonly Dispatcher _dispatcher;

        internal HoverPopupKeyState(KeyboardHook keyboardHook, Dispatcher dispatcher)
        {
            _dispatcher = dispatcher;
            keyboardHook.KeyDown += KeyDown;
            keyboardHook.KeyUp += KeyUp;
        }

        private void KeyDown(object sender, KeyEventArg e)
        {
            if (IsTargetKey(e.KeyCode))
            {
                ProcessHideKey(true);
            }
        }

        private void KeyUp(object sender, KeyEventArg e)
        {
            if (IsTargetKey(e.KeyCode))
            {
                ProcessHideKey(false);
            }
        }

        private static bool IsTargetKey(int keyCode)
        {
            return
                keyCode == (int) System.Windows.Forms.Keys.ShiftKey ||
                keyCode == (int) System.Windows.Forms.Keys.LShiftKey ||
                keyCode == (int) System.Windows.Forms.Keys.RShiftKey;
        }

        /// <summary>
        /// Listeners get true and then false, but if Shift is already held the first call does
        /// nothing and they only get false.
        /// </summary>
        public void HidePopup()
        {
            ProcessHideKey(true);
            ProcessHideKey(false);
        }

        private void ProcessHideKey(bool isHideKeyOn)
        {

            if (isHideKeyOn == IsHideKeyOn)
            {
                return;
            }

            // The state updates even with no listeners, so one registered later only hears the
            // next change.
            IsHideKeyOn = isHideKeyOn;

            lock (_popupSet)
            {
                if (_popupSet.Count > 0)
                {
                    // A copy, so listeners added or removed after this point do not affect this
                    // delivery.
                    var popups = _popupSet.ToArray();
                    _dispatcher.BeginInvoke(
                        new Action(() => InvokeKeyStateChanged(popups, isHideKeyOn)),
                        DispatcherPriority.Loaded); // DispatcherPriority は適当にポップアップが出たときにショートカットが表示されるように
                }
            }

        }

        private static void InvokeKeyStateChanged(IHoverPopupKeyStateListener[] popups, bool isHideKeyOn)
        {
            foreach (var popup in popups)
            {
                popup.KeyStateChanged(isHideKeyOn);
            }
        }

        public void SetPopup(IHoverPopupKeyStateListener popup)
        {
            lock (_popupSet)
            {
                _popupSet.Add(popup);
            }
        }

        public void UnsetPopup(IHoverPopupKeyStateListener popup)
        {
            lock (_popupSet)
            {
                _popupSet.Remove(popup);
            }
        }

    }

}
