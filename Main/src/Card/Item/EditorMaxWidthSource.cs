/*
 * Publishes a bindable maximum width for a card item's editor: the total actual width of a grid's
 * column definitions minus the item's non-editor width. The value is computed on every read. It is
 * finite only when the item has a set editor width, the grid is visible, and the remainder is
 * positive; otherwise it is positive infinity. Until SetColumnDefinitions supplies a grid the
 * value stays infinite. After that, every change of the grid's size raises a change notification
 * for EditorMaxWidth.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using UiSupporting.Mvvm;

namespace Main.Card.Item
{
    internal class EditorMaxWidthSource : AbstractViewModel
    {
        private readonly CardItem _cardItem;
        private Grid _grid;
        private ColumnDefinition[] _definitions;

        public double EditorMaxWidth { get { return GetEditorMaxWidth(); } }

        public EditorMaxWidthSource(CardItem cardItem)
        {
            _cardItem = cardItem;
        }

        private double GetEditorMaxWidth()
        {
            if (!double.IsNaN(_cardItem.GetEditorElementSettingWidth()))
            {
                if (_grid?.IsVisible ?? false)
                {
                    // Example: columns of 120 and 200 with a non-editor width of 80 give a maximum
                    // of 240.
                    var w = _definitions.Sum(d => d.ActualWidth) - _cardItem.GetNonEditorActualWidth();
                    if (w > 0)
                    {
                        return w;
                    }
                }
            }
            return double.PositiveInfinity;
        }

        public void SetColumnDefinitions(Grid grid, ColumnDefinition[] definitions)
        {
            if (grid == null)
            {
                throw new ArgumentNullException(nameof(grid));
            }
            if (definitions == null)
            {
                throw new ArgumentNullException(nameof(definitions));
            }

            // Unhooking the previous grid stops its resizes from notifying after the switch.
            if (_grid != null)
            {
                _grid.SizeChanged -= GridSizeChanged;
            }

            _grid = grid;
            _definitions = definitions;

            _grid.SizeChanged += GridSizeChanged;

            NotifyChanged();
        }

        private void GridSizeChanged(object sender, SizeChangedEventArgs e)
        {
            NotifyChanged();
        }

        private void NotifyChanged()
        {
            this.OnPropertyChanged(nameof(EditorMaxWidth));
        }
    }
}
