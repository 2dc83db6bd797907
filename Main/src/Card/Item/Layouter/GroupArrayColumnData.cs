/*
 * View model placed in a ColumnDefinition's DataContext. It tracks the elements laid out in that
 * column and reports the largest required width and the largest sufficient width among them.
 * Whenever any tracked element changes size, change notifications for both properties are raised
 * so bindings read them again.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using UiSupporting.Mvvm;
using UtilitiesLib;

namespace Main.Card.Item.Layouter
{
    /// <summary>
    /// ColumnDefinition.DataContext に格納され、列定義と列が占める要素の状態を比較し、
    /// 列の状態に応じて列幅設定を行う。
    /// </summary>
    public class GroupArrayColumnData : AbstractViewModel
    {
        /// <summary>
        /// 子要素が必要な最小幅
        /// </summary>
        public double RequiredWidth => GetRequiredWidth();

        /// <summary>
        /// 子要素が取り得る最大幅
        /// </summary>
        public double SufficientWidth => GetSufficientWidth();

        private readonly List<FrameworkElement> _elementList
            = new List<FrameworkElement>();

        public GroupArrayColumnData(ColumnDefinition columnDefinition)
        {
            // Attaching itself here is what lets the static Get overloads find the instance from
            // the definition alone.
            columnDefinition.DataContext = this;
        }

        public static GroupArrayColumnData Get(ColumnDefinition definition)
        {
            // Returns null when the DataContext holds something other than this type.
            return definition.DataContext as GroupArrayColumnData;
        }

        public static GroupArrayColumnData Get(IList<ColumnDefinition> definitions)
        {
            // Reads only the first definition, so the list needs at least one entry.
            return Get(definitions[0]);
        }

        public void AddElement(FrameworkElement element)
        {
            // Each added element is watched for SizeChanged; adding the same element twice lists
            // it twice and subscribes twice.
            _elementList.Add(element);
            element.SizeChanged += ElementSizeChanged;
        }

        private double GetRequiredWidth()
        {
            var rtn = 0.0;
            // Takes the maximum over all elements, so the result is 0 with no elements. A Grid is
            // measured through the static CardItemGroupPane helper, a CardItemGroupPane through
            // its own method, and any other type throws NotSupportedException.
            foreach (var element in _elementList)
            {
                if (element is Grid innerGrid)
                {
                    rtn = Math.Max(rtn, CardItemGroupPane.GetRequiredWidth(innerGrid));
                }
                else if (element is CardItemGroupPane cardItemGroupPane)
                {
                    rtn = Math.Max(rtn, cardItemGroupPane.GetRequiredWidth());
                }
                else
                {
                    throw new NotSupportedException("未対応の型: " + element.GetType().Name);
                }
            }
            return rtn;
        }

        private double GetSufficientWidth()
        {
            var rtn = 0.0;
            // Same dispatch and maximum as GetRequiredWidth, using the sufficient-width measures.
            foreach (var element in _elementList)
            {
                if (element is Grid innerGrid)
                {
                    rtn = Math.Max(rtn, CardItemGroupPane.GetSufficientWidth(innerGrid));
                }
                else if (element is CardItemGroupPane cardItemGroupPane)
                {
                    rtn = Math.Max(rtn, cardItemGroupPane.GetSufficientWidth());
                }
                else
                {
                    throw new NotSupportedException("未対応の型: " + element.GetType().Name);
                }
            }
            return rtn;
        }

        private void ElementSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Both are raised together because a size change can alter either width.
            OnPropertyChanged(nameof(RequiredWidth));
            OnPropertyChanged(nameof(SufficientWidth));
        }

        ~GroupArrayColumnData()
        {
            // Detaches the SizeChanged handlers from every tracked element and empties the list.
            foreach (var element in _elementList)
            {
                element.SizeChanged -= ElementSizeChanged;
            }
            _elementList.Clear();
        }
    }
}
