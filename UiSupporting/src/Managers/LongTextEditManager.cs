using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DataStructure;
using UiSupporting.UiUtilities;

namespace UiSupporting.Managers
{
    /// <summary>
    /// Hosts one reusable tool window for editing long text; only one edit owner at a time,
    /// tracked in _editOwner. The window size is remembered in the layout content.
    /// </summary>
    public class LongTextEditManager : IEditManager, IUiManager
    {
        /// <summary>
        /// The size of the editor window, kept across sessions; 0 means not set yet.
        /// </summary>
        public class LayoutContent
        {
            public double Width { get; set; }
            public double Height { get; set; }
        }

        private const double DefaultWidth = 400;
        private const double DefaultHeight = 300;

        private readonly UiGlobal _uiGlobal;
        private readonly LayoutContent _layoutContent;
        private readonly TextBox _textBox;
        private readonly Window _window;
        private readonly ZoomHelper _zoomHelper;

        private IEditOwner _editOwner;
        private object _context;
        private string _originalText;
        private bool _close;

        public EditManagerType EditType => EditManagerType.LongText;

        public LongTextEditManager(UiGlobal uiGlobal, LayoutContent layoutContent)
        {
            _uiGlobal = uiGlobal;
            _layoutContent = layoutContent ?? new LayoutContent();
            _textBox = new TextBox
            {
                AcceptsReturn = true,
                AcceptsTab = true,
                TextWrapping = TextWrapping.Wrap,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            };
            _window = new Window
            {
                WindowStartupLocation = WindowStartupLocation.Manual,
                WindowStyle = WindowStyle.ToolWindow,
                Content = _textBox,
            };
            _zoomHelper = new ZoomHelper(_window);
            _window.Closing += WindowClosing;
        }

        public bool IsDialogOpen(IEditOwner editOwner)
        {
            return _editOwner == editOwner && _window.IsVisible;
        }

        /// <summary>True when the owner's text was changed in the editor.</summary>
        public bool HasEditingData(IEditOwner editOwner)
        {
            return _editOwner == editOwner && !_textBox.IsReadOnly && _textBox.Text != (_originalText ?? "");
        }

        public string GetText(IEditOwner editOwner)
        {
            if (_editOwner != editOwner)
            {
                throw new InvalidOperationException("invalid EditOwner");
            }
            return _textBox.Text;
        }

        /// <summary>
        /// Returns false without opening when another owner is active, after asking that owner's
        /// editor to close, so the caller must retry.
        /// </summary>
        public bool ShowEditor(IEditOwner editOwner, UIElement targetElement, object label, string text, IField field, bool readOnly, int zoom, object context = null)
        {
            if (_editOwner != null)
            {
                HideEditor(_editOwner);
                return false;
            }
            _editOwner = editOwner;
            _context = context;
            _originalText = text;
            _zoomHelper.SetZoom(zoom);
            _textBox.Text = text ?? "";
            _textBox.IsReadOnly = readOnly;
            if (field != null)
                ImeUtility.SetImeProperty(_textBox, field, _uiGlobal.GlobalSetting);
            _window.Title = label?.ToString() ?? "";
            _window.Width = _layoutContent.Width > 0 ? _layoutContent.Width : DefaultWidth;
            _window.Height = _layoutContent.Height > 0 ? _layoutContent.Height : DefaultHeight;
            _window.Owner = targetElement.FindWindow();
            _window.Show();
            _window.SetWindowLocation(targetElement);
            _textBox.Focus();
            _textBox.CaretIndex = _textBox.Text.Length;
            return true;
        }

        public bool HideEditor(IEditOwner editOwner)
        {
            if (editOwner == null || _editOwner != editOwner)
            {
                return true;
            }
            if (!_window.IsVisible)
            {
                return true;
            }
            _layoutContent.Width = _window.ActualWidth;
            _layoutContent.Height = _window.ActualHeight;
            _window.Visibility = Visibility.Hidden;
            _window.Owner = null;
            // The owner is still set here because HasEditingData compares against it.
            _editOwner.EditorClosed(this, new EditDialogClosedEventArgs(HasEditingData(_editOwner), _context));
            _editOwner = null;
            return true;
        }

        private void WindowClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // User close only hides the window so it can be reused; real closing happens only via
            // CloseAll.
            if (!_close)
            {
                e.Cancel = true;
                HideEditor(_editOwner);
            }
        }

        public void CloseAll()
        {
            _close = true;
            _window.Close();
        }

        /// <summary>
        /// The rectangle of the character position under the drag point, where a drop would
        /// insert (relative to the text box).
        /// </summary>
        public static Rect? GetCaretRect(TextBox textBox, DragEventArgs args)
        {
            var index = textBox.GetCharacterIndexFromPoint(args.GetPosition(textBox), true);
            if (index < 0)
                return null;
            var rect = textBox.GetRectFromCharacterIndex(index);
            return rect.IsEmpty ? (Rect?)null : rect;
        }

        /// <summary>
        /// Focuses the text box and inserts the dropped data as text at the caret.
        /// </summary>
        public static void FocusAndSetData(TextBox textBox, object data)
        {
            textBox.Focus();
            var text = data is Array array ? string.Join(Environment.NewLine, array.Cast<object>()) : data?.ToString();
            if (string.IsNullOrEmpty(text))
                return;
            var index = textBox.CaretIndex;
            textBox.Text = textBox.Text.Insert(index, text);
            textBox.CaretIndex = index + text.Length;
        }
    }
}
