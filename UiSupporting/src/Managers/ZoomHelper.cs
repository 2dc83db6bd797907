/*
 * Applies a percentage zoom as a shared ScaleTransform on a window's content and on further given
 * elements. 100 removes the transforms.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace UiSupporting.Managers
{
    public class ZoomHelper
    {
        public const int NormalZoom = 100;

        private readonly Window _window;

        private readonly FrameworkElement _windowContent;

        private readonly FrameworkElement[] _elements;

        private int _zoom = NormalZoom;

        public ZoomHelper(Window window, params FrameworkElement[] elements)
        {
            _window = window;
            // The content is captured once, so content assigned to the window later is not scaled.
            _windowContent = window?.Content as FrameworkElement;
            _elements = elements;
        }

        public static string GetZoomMenu(int zoom)
        {
            return $"拡大率：{zoom}%";
        }

        public int GetZoom()
        {
            return _zoom;
        }

        public void SetZoom(int zoom)
        {
            // Starts at 100, so a first call with 100 changes nothing.
            if (zoom == _zoom)
            {
                return;
            }
            _zoom = zoom;
            if (zoom == NormalZoom)
            {
                if (_windowContent != null)
                {
                    _windowContent.LayoutTransform = null;
                }
                ProcessElements(delegate (FrameworkElement p)
                {
                    p.LayoutTransform = null;
                });
                return;
            }
            // For example, 150 gives a scale of 1.5 and 80 gives 0.8.
            double scale = (double)zoom / NormalZoom;
            if (_windowContent != null)
            {
                _windowContent.LayoutTransform = new ScaleTransform(scale, scale);
            }
            ProcessElements(delegate (FrameworkElement p)
            {
                p.LayoutTransform = new ScaleTransform(scale, scale);
            });
        }

        private void ProcessElements(Action<FrameworkElement> action)
        {
            if (_elements == null)
            {
                return;
            }
            FrameworkElement[] elements = _elements;
            foreach (FrameworkElement obj in elements)
            {
                action(obj);
            }
        }
    }
}
