/*
 * Static extension helpers for WPF and Infragistics controls. They cover visual-tree search and
 * hit testing, building styles on top of the implicit ones, focus and cursor handling, and
 * suspending change notifications through reflection. They also place windows inside the monitor
 * working area and apply standard settings to editors, trees and data grids. The placement methods
 * form one chain: GetVisualFactor turns device pixels into WPF units, and GetWorkingArea uses it
 * to express the monitor working area in those units. AdjustWindowSizeLocation, SetWindowLocation
 * and SetWindowLocationAdjoiningly clamp against that rectangle, and AddManualSize turns off
 * SizeToContent on every axis they resize. Setup methods that look up named template parts wait
 * for Loaded when the element is not loaded yet.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Infragistics.Collections;
using Infragistics.Controls.Editors;
using Infragistics.Controls.Menus;
using Infragistics.Windows;
using Infragistics.Windows.DataPresenter;
using Infragistics.Windows.DataPresenter.Events;
using UiSupporting.DataGrid;
using Point = System.Windows.Point;
using Disposer = UtilitiesLib.Disposer;

namespace UiSupporting.UiUtilities
{
    [SuppressMessage("ReSharper", "UnusedMember.Global")]
    public static class ControlUtility
    {
        /// <summary>(テスト用) 常に要素へアクセスできるかどうか</summary>
        private const bool AlwaysAccessChildren = true;

        /// <summary>
        /// Holds the state for one VisualTreeHelper.HitTest call. It keeps the first reported
        /// visual of type T, and returning Stop ends the walk so later hits cannot overwrite that
        /// result.
        /// </summary>
        private sealed class VisualHitTester<T> where T : Visual
        {
            /// <summary>
            /// Stays null until a visual of type T is hit; callers read it only after HitTest has
            /// returned.
            /// </summary>
            public T resultVisual;

            internal HitTestResultBehavior OnHitTestResult(HitTestResult result)
            {
                if (result.VisualHit is T target)
                {
                    resultVisual = target;
                    return HitTestResultBehavior.Stop;
                }

                return HitTestResultBehavior.Continue;
            }
        }

        /// <summary>
        /// The Resources indexer looks only in the application's own dictionary, not in theme or
        /// system resources. A null currentApp, or no style stored under typeof(T), yields a style
        /// with no BasedOn.
        /// </summary>
        public static Style NewStyle<T>(this Application currentApp)
        {
            var style = new Style(typeof(T));
            if (currentApp?.Resources[typeof(T)] is Style baseStyle)
            {
                style.BasedOn = baseStyle;
            }

            return style;
        }

        /// <summary>
        /// If dependent is already a T it is returned as is; because of the `is` test this also
        /// holds for subclasses whatever allowSubclassOfType says. Otherwise the search is handed
        /// to Utilities.GetDescendantFromType, and a null dependent returns null.
        /// </summary>
        public static T GetDescendantFromType<T>(this DependencyObject dependent, bool allowSubclassOfType = false)
            where T : class
        {
            if (dependent == null)
            {
                return null;
            }

            if (dependent is T result)
            {
                return result;
            }

            // ReSharper disable once AssignNullToNotNullAttribute
            return Utilities.GetDescendantFromType(dependent, typeof(T), allowSubclassOfType) as T;
        }

        /// <summary>
        /// Mirrors GetDescendantFromType but searches upward: the element itself counts when it is
        /// a T, otherwise the search goes to Utilities.GetAncestorFromType.
        /// </summary>
        public static T GetAncestorFromType<T>(this DependencyObject dependent, bool allowSubclassOfType = false)
            where T : class
        {
            if (dependent == null)
            {
                return null;
            }

            if (dependent is T result)
            {
                return result;
            }

            return Utilities.GetAncestorFromType(dependent, typeof(T), allowSubclassOfType) as T;
        }

        /// <summary>
        /// Recursive walk that enters only Panel children and ContentControl content that is a
        /// UIElement. Other containers such as Border or ItemsControl are not entered. A matching
        /// element ends its branch, so its own children are never visited. Example: a Grid holding
        /// a Button whose content is a TextBlock, with T = TextBlock, reaches the TextBlock through
        /// the Button's content; with T = Control the Button itself matches and its content is
        /// skipped.
        /// </summary>
        public static void TraverseElement<T>(this UIElement element, Action<T> action)
            where T : UIElement
        {
            switch (element)
            {
                case T target:
                    action(target);
                    break;

                case Panel panel:
                    foreach (var child in panel.Children.OfType<UIElement>())
                    {
                        TraverseElement(child, action);
                    }

                    break;

                case ContentControl contentControl
                    when contentControl.Content is UIElement content:
                    TraverseElement(content, action);
                    break;
            }
        }

        public static T FindMousePointVisual<T>(Visual baseVisual, MouseButtonEventArgs args)
            where T : Visual
        {
            // The result starts out null; it stays null when nothing under the point is a T.
            var dataObject = new VisualHitTester<T> {resultVisual = default};

            // A null baseVisual also fails this pattern, so it raises ArgumentException as well.
            if (!(baseVisual is IInputElement ie))
            {
                throw new ArgumentException("baseVisual が不正：" + baseVisual);
            }

            // The event position is taken relative to baseVisual, because the hit test point must
            // be in that visual's coordinates.
            var point = args.GetPosition(ie);
            // With a null filter every visual is a candidate, and the callback stops at the first
            // T reported.
            VisualTreeHelper.HitTest(baseVisual,
                null,
                dataObject.OnHitTestResult,
                new PointHitTestParameters(point));

            return dataObject.resultVisual;
        }

        public static Style FindStyle(FrameworkElement element, string name)
        {
            // TryFindResource searches the element, its ancestors and the application resources by
            // key. It returns null when nothing is found or the resource is not a Style.
            return element.TryFindResource(name) as Style;
        }

        public static Style NewStyle<T>(bool useAppBasedOn = true)
        {
            var style = new Style(typeof(T));

            if (useAppBasedOn)
            {
                // Needs a running Application when useAppBasedOn is true. The lookup covers
                // application resources as well as theme and system resources.
                if (Application.Current.TryFindResource(typeof(T)) is Style baseStyle)
                {
                    style.BasedOn = baseStyle;
                }
            }

            return style;
        }

        public static void AddStyle<T>(FrameworkElement element, Action<Style> styleAction)
        {
            var style = new Style(typeof(T));

            // The lookup starts at element, so the new style inherits whichever implicit style is
            // in effect there, including one from an ancestor.
            if (element.TryFindResource(typeof(T)) is Style baseStyle)
            {
                style.BasedOn = baseStyle;
            }

            // The caller fills in setters before the style is added. Resources.Add throws if
            // element's own dictionary already holds a style keyed by typeof(T), so a second call
            // on the same element fails.
            styleAction(style);
            element.Resources.Add(typeof(T), style);
        }

        public static FrameworkElement CreateIcon(Style iconStyle)
        {
            try
            {
                // Needs a style whose TargetType is a FrameworkElement with a public parameterless
                // constructor. MissingMethodException derives from MemberAccessException, so a
                // missing constructor yields null through the catch below.
                var element = Activator.CreateInstance(iconStyle.TargetType) as FrameworkElement;
                element.Style               = iconStyle;
                // Layout rounding snaps the icon to whole device pixels.
                element.UseLayoutRounding   = true;
                return element;
            }
            catch (MemberAccessException)
            {
                return null;
            }
        }

        public static Window FindWindow(this DependencyObject obj)
        {
            // Returns null when obj is not hosted in a Window.
            return Window.GetWindow(obj);
        }

        public static void ActivateWindow(this Window window)
        {
            if (window == null)
            {
                return;
            }

            // A null window is ignored. A hidden window is shown first and a minimized one is
            // restored to Normal; a maximized window stays maximized.
            window.Visibility = Visibility.Visible;
            if (window.WindowState == WindowState.Minimized)
            {
                window.WindowState = WindowState.Normal;
            }

            window.Activate();
        }

        public static bool IsAliveWindow(Window window)
        {
            // Application.Windows lists only windows of this application that are open, so a
            // closed window or a null argument gives false.
            return Application.Current.Windows
                              .OfType<Window>()
                              .Any(w => Equals(w, window));
        }

        /// <summary>フォーカスされたコントロールを Focus を失わせずに外れた状態に変更する</summary>
        public static void ClearLogicalFocus(FrameworkElement rootElement)
        {
            // GetFocusScope returns the nearest focus scope at or above rootElement, often the
            // Window. Focus is therefore cleared for that whole scope, not only inside
            // rootElement.
            FocusManager.SetFocusedElement(FocusManager.GetFocusScope(rootElement), null);
        }

        /// <summary>最後にフォーカスされたコントロールを得る</summary>
        public static IInputElement GetLogicalFocusedElement(FrameworkElement rootElement)
        {
            // The result is the scope's focused element, which may lie outside rootElement or be
            // null.
            return FocusManager.GetFocusedElement(FocusManager.GetFocusScope(rootElement));
        }

        /// <summary>待ちカーソル</summary>
        public static IDisposable WaitCursor(params FrameworkElement[] elements)
        {
            // The old cursors are stored in the same order as elements so each element gets its
            // own cursor back by index; a null cursor, which means inherit, is restored as null.
            // Example: A has null and B has Hand; both show Wait, and disposing sets A back to
            // null and B to Hand. An empty array gives an action that does nothing.
            var oldCursors = (from e in elements select e.Cursor).ToArray();

            foreach (var element in elements)
            {
                element.Cursor = Cursors.Wait;
            }

            return new Disposer(()
                => {
                    for (var i = 0; i < elements.Length; ++i)
                    {
                        elements[i].Cursor = oldCursors[i];
                    }
                });
        }

        // 値の変更を広範囲に通知するのを抑止する；Dispose()で戻す
        public static IDisposable BeginUpdate(this object obj)
        {
            // Returns null when obj is null, when its type is neither IUpdateControllable nor an
            // ObservableCollectionExtended<>, or when a public BeginUpdate or EndUpdate method is
            // missing or overloaded. A `using` statement accepts that null.
            if (obj == null)
            {
                return null;
            }

            var type = obj.GetType();
            if (!(obj is IUpdateControllable) && !IsObservableCollectionExtended(type))
            {
                return null;
            }

            try
            {
                // The methods are looked up by name on the runtime type. Overloads with the same
                // name raise AmbiguousMatchException, which the catch below turns into null.
                var methodBeginUpdate = type.GetMethod("BeginUpdate", BindingFlags.Public | BindingFlags.Instance);
                var methodEndUpdate   = type.GetMethod("EndUpdate", BindingFlags.Public | BindingFlags.Instance);
                if (methodBeginUpdate == null || methodEndUpdate == null)
                {
                    return null;
                }

                // BeginUpdate runs before the disposer is built, so an exception thrown inside it
                // reaches the caller and no EndUpdate action is created.
                methodBeginUpdate.Invoke(obj, null);
                return new Disposer(() => methodEndUpdate.Invoke(obj, null));
            }
            catch (AmbiguousMatchException)
            {
                return null;
            }
        }

        private static bool IsObservableCollectionExtended(Type type)
        {
            // A non-generic type, including a non-generic subclass, is rejected here.
            if (!type.IsGenericType)
            {
                return false;
            }

            var genericType = type.GetGenericTypeDefinition();
            // Both sides are open generic definitions. Example:
            // ObservableCollectionExtended<string> reduces to ObservableCollectionExtended<> and
            // matches.
            return typeof(ObservableCollectionExtended<>).IsAssignableFrom(genericType);
        }

        /// <summary><paramref name="element"/> 上を左クリック中かどうかを得る</summary>
        public static bool IsLeftClicking(FrameworkElement element)
        {
            // Mouse.LeftButton reports the global button state, so a press that began elsewhere
            // also counts.
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                return false;
            }

            if (!element.IsVisible)
            {
                return false;
            }

            // The point is relative to element and must fall in [0, ActualWidth) × [0,
            // ActualHeight). Example: on a 100×20 element, (99.5, 0) gives true and (100, 5) gives
            // false. Other windows covering the element are not considered.
            var point = Mouse.GetPosition(element);
            return point.X >= 0
                   && point.Y >= 0
                   && point.X < element.ActualWidth
                   && point.Y < element.ActualHeight;
        }

        /// <summary>
        /// Adds three handlers on every call, so calling it twice for the same element doubles each
        /// move. Any mouse button starts a drag, because MouseDown is not filtered. initMousePos is
        /// shared by the closures: it is set on press and read on each move while the mouse is
        /// captured.
        /// </summary>
        public static void SetMouseDragMovable(Window   window,
                                               UIElement targetElement = null)
        {
            targetElement ??= window;

            var initMousePos = default(Point);

            targetElement.MouseDown += (sender, args)
                => {
                    // The position is taken relative to the window, not the screen. After the
                    // window moves by the delta, the pointer is back near this point, so each
                    // MouseMove applies only the new movement. Example: press at (10,10), move 5
                    // right, read (15,10), so Left grows by 5 and the next read is near (10,10)
                    // again.
                    initMousePos = args.GetPosition(window);
                    // Capturing keeps MouseMove and MouseUp coming even when the pointer leaves
                    // the element during a fast drag.
                    targetElement.CaptureMouse();
                };

            targetElement.MouseUp += (sender, args)
                => {
                    if (targetElement.IsMouseCaptured)
                    {
                        targetElement.ReleaseMouseCapture();
                    }
                };

            targetElement.MouseMove += (sender, args)
                => {
                    if (targetElement.IsMouseCaptured)
                    {
                        var point = args.GetPosition(window);
                        var dx    = point.X - initMousePos.X;

                        if (Math.Abs(dx) > 0)
                        {
                            window.Left += dx;
                        }

                        var dy = point.Y - initMousePos.Y;

                        if (Math.Abs(dy) > 0)
                        {
                            window.Top += dy;
                        }
                    }
                };
        }

        // ReSharper disable once InconsistentNaming
        public static void DisableControlBox(Window   window)
        {
            // WindowInteropHelper.Handle is zero until the window has a native handle, so this
            // must run after the window is created, for example from SourceInitialized.
            var helper      = new WindowInteropHelper(window);
            var hWnd        = helper.Handle;
            var styleValue  = Win32Api.GetWindowLong(hWnd, -16);

            // ReSharper disable once BitwiseOperatorOnEnumWithoutFlags
            // ReSharper disable once IdentifierTypo
            Win32Api.SetWindowLong(hWnd, -16, styleValue & ~0x80000);
        }

        /// <summary>WPF表示でなく実表示サイズを得る</summary>
        public static Point GetVisualFactor(this Visual visual, bool errorThrow = false)
        {
            // Without a presentation source, for example before the visual is shown, the result is
            // (1,1) unless errorThrow asks for an exception.
            var presentationSource = PresentationSource.FromVisual(visual);
            if (presentationSource == null)
            {
                if (errorThrow)
                {
                    throw new InvalidOperationException();
                }

                return new Point(1.0, 1.0);
            }

            var target = presentationSource.CompositionTarget;
            if (target == null)
            {
                if (errorThrow)
                {
                    throw new InvalidOperationException();
                }

                return new Point(1.0, 1.0);
            }

            // Only the scale parts of the device-to-WPF transform are used. Example: at 150%
            // scaling both values are about 0.667, so multiplying device pixels by them gives WPF
            // units.
            var dx = target.TransformFromDevice.M11;
            var dy = target.TransformFromDevice.M22;

            return new Point(dx, dy);
        }

        public static Point GetMouseCursorPosition(this Visual visual)
        {
            var factor = GetVisualFactor(visual);
            // Windows Forms reports the cursor in screen pixels. Multiplying by the factor of the
            // visual's own window converts it, for example pixel (300,150) at 150% becomes
            // (200,100).
            var point  = System.Windows.Forms.Cursor.Position;

            return new Point(point.X * factor.X, point.Y * factor.Y);
        }

        /// <summary>
        /// Returns the working area of the monitor under baseElement's top-left corner, converted
        /// to WPF units. When a window is given, the rectangle grows left, right and at the bottom
        /// by that window's frame widths, so its outer Left and Top can be checked while its
        /// content stays inside the area. clientOffsetY is never assigned, so the top edge is not
        /// moved.
        /// </summary>
        private static Rect GetWorkingArea(UIElement baseElement, Window offsetWindowFrame = null)
        {
            var factor = GetVisualFactor(baseElement);

            var clientOffsetX     = 0.0;
            var clientOffsetWidth = 0.0;
            var clientOffsetY     = 0.0;
            var clientOffsetH     = 0.0;
            if (offsetWindowFrame != null
                && offsetWindowFrame.Content is FrameworkElement content)
            {
                var contentOffset = content.PointToScreen(new Point(0.0, 0.0));
                // The content's screen origin in WPF units minus the window's Left is the left
                // frame width. Example: Left 100 and content at x 108 give 8, so a working area
                // starting at 0 yields X = -8.
                clientOffsetX = contentOffset.X * factor.X - offsetWindowFrame.Left;
                // The right frame width is what remains of the window's width after the left frame
                // offset and the content width; the next line does the same for the bottom frame
                // height.
                clientOffsetWidth
                    = offsetWindowFrame.Left
                    + offsetWindowFrame.ActualWidth
                    - content.ActualWidth
                    - contentOffset.X * factor.X;
                clientOffsetH = offsetWindowFrame.Top + offsetWindowFrame.ActualHeight - content.ActualHeight - contentOffset.Y * factor.Y;
            }

            var point   = baseElement.PointToScreen(new Point(0.0, 0.0));
            // PointToScreen gives device pixels, which Screen.FromPoint expects; the int casts
            // drop the fractional part.
            var workingArea = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int) point.X, (int) point.Y)).WorkingArea;

            return new Rect(workingArea.X * factor.X - clientOffsetX,
                            workingArea.Y * factor.Y - clientOffsetY,
                            workingArea.Width * factor.X + clientOffsetX + clientOffsetWidth,
                            workingArea.Height * factor.Y + clientOffsetY + clientOffsetH);
        }

        // 表示领域内に収める位置・幅・高さを表示领域内に調整する
        public static void AdjustWindowSizeLocation(this Window window,
                                                    bool   offsetWindowFrame = false,
                                                    bool   horizontal        = true,
                                                    bool   vertical          = true)
        {
            // Does nothing until the window is loaded, because ActualWidth and ActualHeight have
            // no values before that. Minimized or maximized windows are left alone.
            if (!window.IsLoaded)
            {
                return;
            }

            if (window.WindowState != WindowState.Normal)
            {
                return;
            }

            // 適切な選択を求める
            var frame = GetWorkingArea(window, offsetWindowFrame ? window : null);
            var actualWidth = window.ActualWidth;
            var actualHeight = window.ActualHeight;

            if (horizontal && frame.Width < actualWidth)
            {
                // The local copy is updated along with Width because ActualWidth only changes
                // after the next layout pass. AddManualSize stops SizeToContent from growing that
                // axis again.
                window.Width =
                    actualWidth = frame.Width;
                AddManualSize(window, width: true);
            }

            if (vertical && frame.Height < actualHeight)
            {
                window.Height =
                    actualHeight = frame.Height;
                AddManualSize(window, height: true);
            }

            if (horizontal)
            {
                if (window.Left < frame.Left)
                {
                    window.Left = frame.Left;
                }
                else if (frame.Left + frame.Width < window.Left + actualWidth)
                {
                    window.Left = frame.Left + Math.Max(0.0, frame.Width - actualWidth);
                }
            }

            if (vertical)
            {
                if (window.Top < frame.Top)
                {
                    window.Top = frame.Top;
                    return;
                }

                if (frame.Top + frame.Height < window.Top + actualHeight)
                {
                    window.Top = frame.Top + Math.Max(0.0, frame.Height - actualHeight);
                }
            }
        }

        /// <summary>baseElement の下に窓を表示する</summary>
        public static void SetWindowLocation(this Window window,
                                             UIElement baseElement,
                                             bool      setMaxWidth       = false,
                                             bool      setMaxHeight      = false,
                                             bool      leftOnly          = false,
                                             bool      setHeightWhenOver = false)
        {
            // A baseElement that is not shown has no presentation source. In that case the catch
            // returns early and the window is left where it is.
            Point factor;
            try
            {
                factor = GetVisualFactor(baseElement, errorThrow: true);
            }
            catch (InvalidOperationException)
            {
                return;
            }

            // ウィンドウを表示する為の最小右座標範囲・下座標
            // ※この三つの変数はVisibilityがVisibleでないと正確なはたらかなくなる。
            var elemPos     = baseElement.PointToScreen(new Point(0.0, 0.0));
            // elemPos2 is the element's top-left in screen WPF units. rQuote is the preferred left
            // edge, aligned with the element, and tLowest is the top that puts the window just
            // below the element.
            var elemPos2    = new Point(elemPos.X * factor.X, elemPos.Y * factor.Y);
            var rQuote      = elemPos2.X;
            var rWorkingArea = GetWorkingArea(baseElement);
            var tLowest     = elemPos2.Y + baseElement.RenderSize.Height;

            // 窓が大き過ぎる為、ウィンドウの表示を抑える
            if (setMaxWidth)
            {
                window.MaxWidth = rWorkingArea.Width;
            }

            double tHighest;
            // 表示可能な高さを求める
            if (leftOnly)
            {
                // With leftOnly, the available height is the space on the side where the window
                // already is. A window whose Top is below the element's top gets the space below
                // the element; otherwise it gets the space above.
                tHighest = window.Top > elemPos2.Y
                               ? rWorkingArea.Y + rWorkingArea.Height - tLowest
                               : elemPos2.Y - rWorkingArea.Y;
            }
            else
            {
                // Otherwise the larger side wins. Example: area Y 0 H 1000 and element at y 600
                // with height 30 leave 370 below and 600 above, so tHighest is 600.
                tHighest = Math.Max(rWorkingArea.Y + rWorkingArea.Height - tLowest,
                                    elemPos2.Y - rWorkingArea.Y);
            }

            // ウィンドウの表示を抑える
            if (setMaxHeight)
            {
                window.MaxHeight = tHighest;
            }

            // ウィンドウの高さを再計算して自動的に調節する
            var actualHeight = GetWindowHeight(window);
            if (setHeightWhenOver && tHighest < actualHeight)
            {
                actualHeight = tHighest;
                UpdateWindowHeight(window, actualHeight);
            }

            // 適切な表示位置を求める
            var windowLeft = rQuote;
            var actualWidth = GetWindowWidth(window);
            if (actualWidth > 0)
            {
                // Keeps the right edge inside the area; a width of 0 means unknown and skips this.
                // Example: area W 1920, element x 1800 and width 300 give min(1800, 1620) = 1620.
                windowLeft = Math.Min(windowLeft, rWorkingArea.X + rWorkingArea.Width - actualWidth);
            }

            // Taking the maximum with the area's left edge runs last, so that edge wins when the
            // window is wider than the area.
            window.Left = Math.Max(windowLeft, rWorkingArea.X);
            // leftOnly sets only Left; Top stays as it was.
            if (leftOnly)
            {
                return;
            }

            // The window flips above the element only if it would overflow the bottom and its
            // height fits above. Its bottom edge then touches the element's top. If neither side
            // fits, it stays below the element.
            if (actualHeight > 0
                && tLowest + actualHeight > rWorkingArea.Y + rWorkingArea.Height
                && actualHeight <= elemPos2.Y - rWorkingArea.Y)
            {
                tLowest = elemPos2.Y - actualHeight;
            }

            window.Top = tLowest;
        }

        private static double GetWindowWidth(Window window)
        {
            // ActualWidth is preferred once the window has been laid out. An unset Width is NaN,
            // which fails the > 0 test, so an unmeasured auto-sized window returns 0. MaxWidth
            // defaults to infinity, so the Min only matters when a limit has been set.
            var value = 0.0;
            if (window.ActualWidth > 0.0)
            {
                value = window.ActualWidth;
            }
            else if (window.Width > 0.0)
            {
                value = window.Width;
            }

            if (window.MaxWidth > 0.0)
            {
                return Math.Min(value, window.MaxWidth);
            }

            return value;
        }

        private static double GetWindowHeight(Window window)
        {
            // Same rules as GetWindowWidth applied to height: ActualHeight, then Height, then 0,
            // capped by MaxHeight.
            var value = 0.0;
            if (window.ActualHeight > 0.0)
            {
                value = window.ActualHeight;
            }
            else if (window.Height > 0.0)
            {
                value = window.Height;
            }

            if (window.MaxHeight > 0.0)
            {
                return Math.Min(value, window.MaxHeight);
            }

            return value;
        }

        private static void UpdateWindowHeight(Window window, double height)
        {
            window.Height = height;
            AddManualSize(window, height: true);
            // When ActualHeight still differs from the requested height by one unit or more, the
            // local Height value is cleared and set again. Example: requested 400 with
            // ActualHeight 520 differs by 120, so the value is reset.
            if (Math.Abs(height - window.ActualHeight) >= 1.0)
            {
                window.ClearValue(FrameworkElement.HeightProperty);
                window.Height = height;
            }
        }

        private static void AddManualSize(Window window, bool width = false, bool height = false)
        {
            // SizeToContent is written only when the mapping changes it, which avoids setting the
            // property to the same value.
            var newSize = AddManualSize(window.SizeToContent, width, height);
            if (!Equals(newSize, window.SizeToContent))
            {
                window.SizeToContent = newSize;
            }
        }

        /// <summary>
        /// Removes the named axes from automatic sizing. Example: WidthAndHeight with only height
        /// becomes Width, while Width with only height stays Width because that axis is already
        /// manual. The case for both flags must come before the single-flag cases. Undefined enum
        /// values throw.
        /// </summary>
        private static SizeToContent AddManualSize(SizeToContent originalValue, bool width, bool height)
        {
            switch (originalValue)
            {
                case SizeToContent.WidthAndHeight when width && height:
                case SizeToContent.Width when width:
                case SizeToContent.Height when height:
                    return SizeToContent.Manual;

                case SizeToContent.WidthAndHeight when width:
                    return SizeToContent.Height;

                case SizeToContent.WidthAndHeight when height:
                    return SizeToContent.Width;

                case SizeToContent.WidthAndHeight:
                case SizeToContent.Width:
                case SizeToContent.Height:
                case SizeToContent.Manual:
                    return originalValue;

                default:
                    throw new ArgumentOutOfRangeException(nameof(originalValue), originalValue, null);
            }
        }

        /// <summary>
        /// Places window to the right of baseWindow. If that overflows the area's right edge it
        /// goes to the left of baseWindow, and if neither fits it is pinned to the right edge,
        /// overlapping baseWindow. It uses window.Width, not ActualWidth; an unset Width is NaN,
        /// every comparison with it is false, and the window simply goes to the right.
        /// </summary>
        public static void SetWindowLocationAdjoiningly(Window window, Window baseWindow)
        {
            var rWorkingArea = GetWorkingArea(baseWindow);
            var factor = GetVisualFactor(baseWindow);
            var elemPos      = baseWindow.PointToScreen(new Point(0.0, 0.0));
            var elemPos2     = new Point(elemPos.X * factor.X, elemPos.Y * factor.Y);

            // 窓は標準的に配置できるかどうか
            var basePos = baseWindow.WindowState == WindowState.Maximized
                              ? new Point(rWorkingArea.X, rWorkingArea.Y)
                              : new Point(baseWindow.Left, baseWindow.Top);

            var isExtruding = false;
            var left        = basePos.X + baseWindow.ActualWidth;
            if (left + window.Width > rWorkingArea.X + rWorkingArea.Width)
            {
                // Example: area X 0 W 1920 with base Left 1000 and ActualWidth 800 gives left
                // 1800. A width of 300 would end at 2100, and 300 ≤ 1000, so left becomes 700.
                if (window.Width <= basePos.X - rWorkingArea.X)
                {
                    left = basePos.X - window.Width;
                }
                else
                {
                    left        = rWorkingArea.X + rWorkingArea.Width - window.Width;
                    isExtruding = true;
                }
            }

            window.Left = left;

            // When pinned over the base window, the top is aligned with the base window's content
            // origin instead of its outer frame.
            var top = isExtruding ? elemPos2.Y : basePos.Y;
            if (window.Height > 0.0)
            {
                // Moves the window up so its bottom stays inside the area, then down so its top
                // does; the top wins when the window is taller than the area. An unset Height
                // (NaN) skips this clamp.
                top = Math.Min(top, rWorkingArea.Y + rWorkingArea.Height - window.Height);
                top = Math.Max(top, rWorkingArea.Y);
            }

            window.Top = top;
        }

        public static void ClearEditor(FrameworkElement editor)
        {
            if (editor == null)
            {
                return;
            }

            // Only these three editor types are cleared; any other element is left unchanged.
            switch (editor)
            {
                case TextBox textBox:
                    textBox.Text = "";
                    break;
                case XamDateTimeInput dateTimeInput:
                    dateTimeInput.Value = null;
                    break;
                case XamComboEditor comboEditor:
                    comboEditor.SelectedItem = null;
                    break;
            }
        }

        public static Infragistics.Controls.Editors.Primitives.SpecializedTextBox GetInnerTextBox(this XamComboEditor comboEditor)
        {
            // Finds the template part by name. It is null before the template is applied or when
            // the part is not a SpecializedTextBox.
            return Utilities.GetDescendantFromName(comboEditor, "TextBoxPresenter") as Infragistics.Controls.Editors.Primitives.SpecializedTextBox;
        }

        public static string GetText(this XamComboEditor comboEditor)
        {
            // Returns the text in the edit box, which in editable mode can differ from the
            // selected item. It is null when the inner box is missing.
            return GetInnerTextBox(comboEditor)?.Text;
        }

        /// <summary><paramref name="editor"/> に <paramref name="text"/> を表示するには領域が不足しているかどうか</summary>
        public static bool IsTextTooLong(Control editor, string text)
        {
            var paddingSum = editor.Padding.Left + editor.Padding.Right;
            // The Typeface is built from the family name alone, so FontWeight and FontStyle on
            // editor are not measured. Text is measured at one pixel per DIP.
            var formatted = new FormattedText(text,
                                              System.Globalization.CultureInfo.CurrentCulture,
                                              editor.FlowDirection,
                                              new Typeface(editor.FontFamily.ToString()),
                                              editor.FontSize,
                                              editor.Foreground,
                                              1.0);
            // Before layout ActualWidth is 0, so any text with a positive measured width counts as
            // too long.
            return editor.ActualWidth < formatted.Width + paddingSum;
        }

        public static void SetupTextBlock(this TextBlock textBlock)
        {
            // The opacity is captured once at setup. Enabling restores that value and disabling
            // sets 0.5, so opacity changes made after setup are lost on the next toggle.
            var opacity = textBlock.Opacity;
            textBlock.IsEnabledChanged += (sender, args)
                => {
                    textBlock.Opacity = true.Equals(args.NewValue) ? opacity : 0.5;
                };
        }

        public static void SetupGroupBox(GroupBox groupBox)
        {
            // Template parts exist only once the template is applied, so an unloaded GroupBox is
            // set up from Loaded. That handler stays attached and runs again on every later
            // Loaded.
            if (groupBox.IsLoaded)
            {
                SetupGroupBoxInternal(groupBox);
            }
            else
            {
                groupBox.Loaded
                    += (a, b) => SetupGroupBoxInternal(groupBox);
            }
        }

        private static void SetupGroupBoxInternal(GroupBox groupBox)
        {
            var header = (FrameworkElement) Utilities.GetDescendantFromName(groupBox, "Header");
            if (header == null)
            {
                return;
            }

            // A higher ZIndex draws the header above its sibling parts in the template panel and
            // makes it the first to be hit-tested.
            Panel.SetZIndex(header, 100);

            var checkBox = GetDescendantFromType<CheckBox>(header);
            if (checkBox != null)
            {
                SetupCheckBox(checkBox);
            }
        }

        public static void SetupButtons(Panel panel)
        {
            // Recurses only into nested Panels; buttons inside a Border or ContentControl are not
            // reached. ButtonBase also covers CheckBox, RadioButton and RepeatButton, which leave
            // the Tab order as well.
            foreach (var child in panel.Children)
            {
                if (child is ButtonBase btn)
                {
                    btn.IsTabStop = false;
                }
                else if (child is Panel subPanel)
                {
                    SetupButtons(subPanel);
                }
            }
        }

        public static void SetupCheckBox(this ToggleButton checkBoxOrRadioButton)
        {
            // Uses the same Loaded deferral as SetupGroupBox, because the inner Grid comes from
            // the template.
            if (checkBoxOrRadioButton.IsLoaded)
            {
                SetupCheckBoxInternal(checkBoxOrRadioButton);
            }
            else
            {
                checkBoxOrRadioButton.Loaded
                    += (a, b) => SetupCheckBoxInternal(checkBoxOrRadioButton);
            }
        }

        private static void SetupCheckBoxInternal(ToggleButton checkBoxOrRadioButton)
        {
            var grid = GetDescendantFromType<Grid>(checkBoxOrRadioButton);
            if (grid == null)
            {
                return;
            }

            // A null background is not hit-tested, but Transparent is, so clicks in the gaps of
            // the grid still reach the control. A background that is already set is kept.
            if (grid.Background == null)
            {
                grid.Background = Brushes.Transparent;
            }
        }

        public static void SetupSimpleToolBar(ToolBar toolBar)
        {
            // Locks the toolbar in its tray so it cannot be dragged to another position.
            toolBar.SetValue(ToolBarTray.IsLockedProperty, true);

            var isNext = false;
            toolBar.Loaded += (a, b) =>
                {
                    // 超えた時の描画領域を消す
                    if (isNext)
                    {
                        return;
                    }

                    isNext = true;

                    // テンプレート更新
                    if (toolBar.Template.FindName("OverflowGrid", toolBar) is FrameworkElement overflowGrid)
                    {
                        overflowGrid.Visibility = Visibility.Collapsed;
                    }

                    // テンプレート更新
                    if (toolBar.Template.FindName("MainPanelBorder", toolBar) is FrameworkElement mainPanelBorder)
                    {
                        mainPanelBorder.Margin = new Thickness(0, 0, 0, 0);
                    }
                };
        }

        public static void SetupNumericInput(XamNumericInput input, string mask = null, Type valueType = null)
        {
            if (mask != null)
            {
                // A null mask keeps the existing mask, and a null valueType becomes int.
                input.Mask = mask;
            }

            input.ValueType           = valueType ?? typeof(int);
            input.SpinButtonDisplayMode = SpinButtonDisplayMode.Always;
        }

        public static void SetupSelectComboEditor(this XamComboEditor comboEditor,
                                                  string         selectedValuePropertyName = null,
                                                  IValueConverter converter                = null)
        {
            comboEditor.IsEditable        = false;
            // Items must expose a property named Value, since SelectedValue is read from it.
            comboEditor.SelectedValuePath = "Value";

            if (selectedValuePropertyName != null)
            {
                // The path is resolved against the editor's DataContext. TwoWay writes the
                // selection back to it, and a null property name creates no binding.
                var binding = new Binding(selectedValuePropertyName) {Mode = BindingMode.TwoWay};
                if (converter != null)
                {
                    binding.Converter = converter;
                }

                comboEditor.SetBinding(XamComboEditor.SelectedValueProperty, binding);
            }
        }

        public static void SetupEditComboEditor(XamComboEditor comboEditor, string emptyText = null)
        {
            comboEditor.IsEditable = true;

            // A null emptyText leaves the current EmptyText unchanged.
            if (emptyText != null)
            {
                SetEmptyText(comboEditor, emptyText);
            }
        }

        public static void SetEmptyText(XamComboEditor comboEditor, string emptyText)
        {
            comboEditor.EmptyText = emptyText;

            // If the editor is visible and the watermark part is found, the work is done.
            // Otherwise, and also when the part is missing, a Loaded handler retries on each
            // Loaded until it succeeds while visible.
            if (comboEditor.IsVisible)
            {
                if (SetEmptyTextBrush(comboEditor, emptyText))
                {
                    return;
                }
            }

            var isSet = false;
            comboEditor.Loaded += (a, b) =>
                {
                    if (isSet || !comboEditor.IsVisible)
                    {
                        return;
                    }

                    isSet = SetEmptyTextBrush(comboEditor, emptyText);
                };
        }

        private static bool SetEmptyTextBrush(XamComboEditor comboEditor, string emptyText)
        {
            // The watermark is found by template part name; false means the template is not
            // applied yet or has no such TextBlock.
            if (!(Utilities.GetDescendantFromName(comboEditor, "WaterMark") is TextBlock waterMark))
            {
                return false;
            }

            waterMark.Foreground = UiDefs.EmptyTextBrush;
            return true;
        }

        public static XamDataTreeNode GetTreeNode(object originalSource)
        {
            // Takes an event OriginalSource, such as a TextBlock inside a node, walks up to the
            // node control and returns its node. It returns null when the source is not inside a
            // node.
            var control = GetTreeControl(originalSource);
            return control?.Node;
        }

        public static XamDataTreeNodeControl GetTreeControl(object originalSource)
        {
            if (!(originalSource is DependencyObject dependencyObject))
            {
                return null;
            }

            // ReSharper disable once AssignNullToNotNullAttribute
            return (XamDataTreeNodeControl) Utilities.GetAncestorFromType(dependencyObject, typeof(XamDataTreeNodeControl), true);
        }

        public static void SetupEditDataTree(XamDataTree dataTree)
        {
            var settings = dataTree.EditingSettings;

            // Deleting is allowed, and editing starts only with F2 or a double click, not with
            // Enter or by activating a node.
            settings.AllowDeletion             = true;
            settings.AllowEditing              = true;
            settings.IsF2EditingEnabled        = true;
            settings.IsEnterKeyEditingEnabled  = false;
            settings.IsOnNodeActiveEditingEnabled = false;
            settings.IsMouseActionEditingEnabled   = TreeMouseEditingAction.DoubleClick;

            dataTree.NodeEnteredEditMode += (sender, args) =>
                {
                    if (args.Editor is TextBox editor)
                    {
                        // Selecting all text means typing replaces the whole value; other editor
                        // types are left unchanged.
                        editor.SelectAll();
                    }
                };
        }

        public static void SetupDataGrid(this XamDataGrid dataGrid, DataGridSettingMode mode = DataGridSettingMode.Base)
        {
            dataGrid.GroupByAreaLocation = GroupByAreaLocation.None;
            dataGrid.ScrollingMode      = ScrollingMode.DeferredWithScrollTips;

            var settingsG = dataGrid.FieldLayoutSettings;
            settingsG.AutoGenerateFields = false;
            settingsG.AllowFieldMoving   = AllowFieldMoving.No;

            var settingsF = dataGrid.FieldSettings;

            // Each mode only sets values and never resets them, so a second call with another mode
            // keeps settings from the first. Example: Edit followed by View leaves
            // AddNewRecordLocation at OnBottom.
            switch (mode)
            {
                case DataGridSettingMode.Edit:
                case DataGridSettingMode.Change:
                    // Edit differs from Change only by the add-new row at the bottom and by
                    // allowing deletion. Both call DataGridUtility.SetupKey and allow editing.
                    if (mode == DataGridSettingMode.Edit)
                    {
                        settingsG.AddNewRecordLocation = AddNewRecordLocation.OnBottom;
                        settingsG.AllowAddNew          = true;
                        settingsG.AllowDelete          = true;
                    }

                    DataGridUtility.SetupKey(dataGrid);
                    settingsF.AllowEdit = true;
                    dataGrid.RecordExpanding += (sender, args)
                        =>
                        {
                            // ReSharper disable once PossibleNullReferenceException
                            var messageRecord = args.Record as DataRecord;
                            if (messageRecord == null)
                            {
                                return;
                            }

                            foreach (var record in messageRecord.ChildRecords.OfType<ExpandableFieldRecord>())
                            {
                                // ReSharper disable once UnusedVariable
                                var childRecords = record.ChildRecords;
                            }
                        };

                    break;

                case DataGridSettingMode.Select:
                case DataGridSettingMode.View:
                    settingsG.AllowAddNew = false;
                    settingsG.AllowDelete = false;
                    // Select and View both block adding, deleting, editing and cell selection, and
                    // a click selects a cell. Select stops here.
                    settingsG.SelectionTypeCell    = Infragistics.Windows.DataPresenter.SelectionType.None;
                    settingsF.AllowEdit = false;
                    settingsF.CellClickAction     = CellClickAction.SelectCell;

                    if (mode == DataGridSettingMode.Select)
                    {
                        break;
                    }

                    // View also removes record selection, record selectors and the fixed-field UI.
                    // Its later CellClickAction replaces SelectCell; with AllowEdit false it does
                    // not start editing.
                    settingsG.SelectionTypeRecord  = Infragistics.Windows.DataPresenter.SelectionType.None;
                    settingsG.RecordSelectorLocation = RecordSelectorLocation.None;
                    settingsG.FixedFieldUIType     = FixedFieldUIType.None;
                    settingsF.CellClickAction     = CellClickAction.EnterEditModeIfAllowed;
                    settingsF.LabelClickAction     = LabelClickAction.Nothing;
                    break;

                case DataGridSettingMode.Base:
                    break;

                default:
                    // Undefined enum values throw; Base keeps only the shared settings above.
                    throw new ArgumentOutOfRangeException(nameof(mode));
            }
        }
    }
}
