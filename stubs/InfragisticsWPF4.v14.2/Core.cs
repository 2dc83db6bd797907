// Stand-in for the Infragistics WPF suite (a paid product that can't be had): collections, tree walking helpers,
// filter conditions, ribbon buttons and the theme registry, as plain WPF/.NET classes with the members the program
// calls. No rendering, no theme.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

[assembly: XmlnsDefinition("http://infragistics.com/Ribbon", "Infragistics.Windows.Ribbon")]
[assembly: XmlnsDefinition("http://infragistics.com/Editors", "Infragistics.Windows.Editors")]
[assembly: XmlnsDefinition("http://infragistics.com/DockManager", "Infragistics.Windows.DockManager")]
[assembly: XmlnsDefinition("http://schemas.infragistics.com/xaml", "Infragistics.Controls.Menus")]
[assembly: XmlnsDefinition("http://schemas.infragistics.com/xaml", "Infragistics.Windows.Controls")]

namespace Infragistics.Collections
{
    /// <summary>An observable collection that can add, remove and replace many items with one Reset notice.</summary>
    public class ObservableCollectionExtended<T> : ObservableCollection<T>
    {
        private int _updateCount;
        private bool _changedWhileUpdating;

        public ObservableCollectionExtended() { }

        public ObservableCollectionExtended(IEnumerable<T> items) : base(items) { }

        public bool IsUpdating => _updateCount > 0;

        public void BeginUpdate() => _updateCount++;

        public void EndUpdate()
        {
            if (_updateCount > 0 && --_updateCount == 0 && _changedWhileUpdating)
            {
                _changedWhileUpdating = false;
                RaiseReset();
            }
        }

        public void AddRange(IEnumerable<T> items)
        {
            foreach (var item in items.ToList())
                Items.Add(item);
            RaiseReset();
        }

        public void InsertRange(int index, IEnumerable<T> items)
        {
            foreach (var item in items.ToList())
                Items.Insert(index++, item);
            RaiseReset();
        }

        public void RemoveRange(int index, int count)
        {
            for (var i = 0; i < count; i++)
                Items.RemoveAt(index);
            RaiseReset();
        }

        public void ReInitialize(IEnumerable<T> items)
        {
            var list = items.ToList();
            Items.Clear();
            foreach (var item in list)
                Items.Add(item);
            RaiseReset();
        }

        protected override void OnCollectionChanged(NotifyCollectionChangedEventArgs e)
        {
            if (IsUpdating)
            {
                _changedWhileUpdating = true;
                return;
            }
            base.OnCollectionChanged(e);
        }

        private void RaiseReset()
        {
            OnPropertyChanged(new PropertyChangedEventArgs("Count"));
            OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
            OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }
}

namespace Infragistics
{
    public static class CoreUtilities
    {
        public static IComparer<T> CreateComparer<T>(Comparison<T> comparison) => Comparer<T>.Create(comparison);

        /// <summary>Stable sort of the list in place.</summary>
        public static void SortMergeGeneric<T>(IList<T> list, IComparer<T> comparer)
        {
            var sorted = list.Select((item, index) => (item, index))
                .OrderBy(x => x.item, comparer).ThenBy(x => x.index).Select(x => x.item).ToList();
            for (var i = 0; i < sorted.Count; i++)
                list[i] = sorted[i];
        }
    }
}

namespace Infragistics.DragDrop
{
    public class DragDropEventArgs : EventArgs
    {
        public DragDropEventArgs(object data, UIElement dragSource, UIElement dropTarget)
        {
            Data = data;
            DragSource = dragSource;
            DropTarget = dropTarget;
        }

        public object Data { get; }
        public UIElement DragSource { get; }
        public UIElement DropTarget { get; }
    }

    public class DragDropStartEventArgs : DragDropEventArgs
    {
        public DragDropStartEventArgs(object data, UIElement dragSource) : base(data, dragSource, null) { }

        public bool Cancel { get; set; }
    }
}

namespace Infragistics.Windows
{
    /// <summary>Visual and logical tree walking.</summary>
    public static class Utilities
    {
        public static DependencyObject GetParent(DependencyObject element)
        {
            if (element == null)
                return null;
            var parent = element is Visual || element is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(element) : null;
            return parent ?? LogicalTreeHelper.GetParent(element) ?? (element as FrameworkElement)?.TemplatedParent;
        }

        public static DependencyObject GetAncestorFromType(DependencyObject descendant, Type type, bool skipLogicalTree)
            => GetAncestorFromType(descendant, type, skipLogicalTree, null);

        /// <summary>
        /// The skipLogicalTree argument is ignored in this stub, where GetParent falls back to the
        /// logical and templated parent; in Infragistics, true walks the visual tree only.
        /// </summary>
        public static DependencyObject GetAncestorFromType(DependencyObject descendant, Type type, bool skipLogicalTree, DependencyObject stopAtVisual)
        {
            for (var element = GetParent(descendant); element != null && element != stopAtVisual; element = GetParent(element))
            {
                if (type.IsInstanceOfType(element))
                    return element;
            }
            return null;
        }

        public static FrameworkElement GetAncestorFromName(DependencyObject descendant, string name)
        {
            for (var element = GetParent(descendant); element != null; element = GetParent(element))
            {
                if (element is FrameworkElement fe && fe.Name == name)
                    return fe;
            }
            return null;
        }

        public static DependencyObject GetDescendantFromType(DependencyObject parent, Type type, bool allowSubclass)
            => FindDescendant(parent, d => allowSubclass ? type.IsInstanceOfType(d) : d.GetType() == type);

        public static FrameworkElement GetDescendantFromName(DependencyObject parent, string name)
            => FindDescendant(parent, d => d is FrameworkElement fe && fe.Name == name) as FrameworkElement;

        private static DependencyObject FindDescendant(DependencyObject parent, Func<DependencyObject, bool> match)
        {
            if (parent == null)
                return null;
            var count = parent is Visual ? VisualTreeHelper.GetChildrenCount(parent) : 0;
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (match(child))
                    return child;
                var found = FindDescendant(child, match);
                if (found != null)
                    return found;
            }
            return null;
        }
    }
}

namespace Infragistics.Windows.Helpers
{
    public static class FocusWithinManager
    {
        /// <summary>True when keyboard focus is on the element or inside it.</summary>
        public static bool CheckFocusWithinHelper(DependencyObject element)
        {
            var focused = System.Windows.Input.Keyboard.FocusedElement as DependencyObject;
            for (; focused != null; focused = Utilities.GetParent(focused))
            {
                if (focused == element)
                    return true;
            }
            return false;
        }
    }
}

namespace Infragistics.Windows.Controls
{
    public enum ComparisonOperator { Equals, NotEquals, LessThan, LessThanOrEqualTo, GreaterThan, GreaterThanOrEqualTo, Contains, DoesNotContain }

    public interface ICondition
    {
        bool IsMatch(object value);
    }

    public class ComparisonCondition : ICondition
    {
        public ComparisonCondition(ComparisonOperator comparisonOperator, object value)
        {
            Operator = comparisonOperator;
            Value = value;
        }

        public ComparisonOperator Operator { get; set; }
        public object Value { get; set; }

        public bool IsMatch(object value)
        {
            var compare = Comparer.Default;
            switch (Operator)
            {
                case ComparisonOperator.Equals: return Equals(value, Value);
                case ComparisonOperator.NotEquals: return !Equals(value, Value);
                case ComparisonOperator.Contains: return value?.ToString().Contains(Value?.ToString() ?? "") == true;
                case ComparisonOperator.DoesNotContain: return value?.ToString().Contains(Value?.ToString() ?? "") != true;
                case ComparisonOperator.LessThan: return compare.Compare(value, Value) < 0;
                case ComparisonOperator.LessThanOrEqualTo: return compare.Compare(value, Value) <= 0;
                case ComparisonOperator.GreaterThan: return compare.Compare(value, Value) > 0;
                default: return compare.Compare(value, Value) >= 0;
            }
        }
    }

    public enum LogicalOperator { And, Or }

    /// <summary>Conditions joined by And (default) or Or.</summary>
    public class ConditionGroup : ObservableCollection<ICondition>, ICondition
    {
        public LogicalOperator LogicalOperator { get; set; }

        public bool IsMatch(object value)
            => LogicalOperator == LogicalOperator.And ? this.All(c => c.IsMatch(value)) : this.Count == 0 || this.Any(c => c.IsMatch(value));
    }

    public class ExpansionIndicator : ToggleButton { }

    public enum ItemContainerGenerationMode { Virtualize, Recycle, PreLoad, LazyLoad }
}

namespace Infragistics.Windows.Ribbon
{
    public class ButtonTool : Button
    {
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(nameof(Caption), typeof(string), typeof(ButtonTool));
        public string Caption { get => (string)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }

        public static readonly DependencyProperty SmallImageProperty = DependencyProperty.Register(nameof(SmallImage), typeof(ImageSource), typeof(ButtonTool));
        public ImageSource SmallImage { get => (ImageSource)GetValue(SmallImageProperty); set => SetValue(SmallImageProperty, value); }

        public static readonly DependencyProperty LargeImageProperty = DependencyProperty.Register(nameof(LargeImage), typeof(ImageSource), typeof(ButtonTool));
        public ImageSource LargeImage { get => (ImageSource)GetValue(LargeImageProperty); set => SetValue(LargeImageProperty, value); }
    }

    public class ToggleButtonTool : ToggleButton
    {
        public static readonly DependencyProperty CaptionProperty = DependencyProperty.Register(nameof(Caption), typeof(string), typeof(ToggleButtonTool));
        public string Caption { get => (string)GetValue(CaptionProperty); set => SetValue(CaptionProperty, value); }

        public static readonly DependencyProperty SmallImageProperty = DependencyProperty.Register(nameof(SmallImage), typeof(ImageSource), typeof(ToggleButtonTool));
        public ImageSource SmallImage { get => (ImageSource)GetValue(SmallImageProperty); set => SetValue(SmallImageProperty, value); }

        public static readonly DependencyProperty LargeImageProperty = DependencyProperty.Register(nameof(LargeImage), typeof(ImageSource), typeof(ToggleButtonTool));
        public ImageSource LargeImage { get => (ImageSource)GetValue(LargeImageProperty); set => SetValue(LargeImageProperty, value); }
    }
}

namespace Infragistics.Windows.Themes
{
    /// <summary>Where a theme's resources are found: theme name, grouping and resource path.</summary>
    public class ResourceSetLocator
    {
        public ResourceSetLocator(Type type, string theme, string grouping, string resourcePath)
        {
            Type = type;
            Theme = theme;
            Grouping = grouping;
            ResourcePath = resourcePath;
        }

        public Type Type { get; }
        public string Theme { get; }
        public string Grouping { get; }
        public string ResourcePath { get; }
    }

    /// <summary>The ribbon resource set of one theme; T is the theme's locator type.</summary>
    public static class RibbonResourceSet<T> where T : ResourceSetLocator, new()
    {
        public static readonly ResourceSetLocator Location = new T();
    }

    public abstract class RibbonThemeLocator : ResourceSetLocator
    {
        protected RibbonThemeLocator(Type type, string theme) : base(type, theme, "Ribbon", theme + "/Ribbon.xaml") { }
    }

    public class RibbonGeneric { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonGeneric), "Generic") { } } }
    public class RibbonOnyx { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonOnyx), "Onyx") { } } }
    public class RibbonAero { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonAero), "Aero") { } } }
    public class RibbonRoyale { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonRoyale), "Royale") { } } }
    public class RibbonRoyaleStrong { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonRoyaleStrong), "RoyaleStrong") { } } }
    public class RibbonLunaNormal { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonLunaNormal), "LunaNormal") { } } }
    public class RibbonLunaOlive { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonLunaOlive), "LunaOlive") { } } }
    public class RibbonLunaSilver { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonLunaSilver), "LunaSilver") { } } }
    public class RibbonOffice2k7Blue { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonOffice2k7Blue), "Office2k7Blue") { } } }
    public class RibbonOffice2k7Black { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonOffice2k7Black), "Office2k7Black") { } } }
    public class RibbonOffice2k7Silver { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonOffice2k7Silver), "Office2k7Silver") { } } }
    public class RibbonScenic { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonScenic), "Scenic") { } } }
    public class RibbonOffice2010Blue { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonOffice2010Blue), "Office2010Blue") { } } }
    public class RibbonOffice2013 { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonOffice2013), "Office2013") { } } }
    public class RibbonIGTheme { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonIGTheme), "IGTheme") { } } }
    public class RibbonMetro { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonMetro), "Metro") { } } }
    public class RibbonMetroDark { public class Locator : RibbonThemeLocator { public Locator() : base(typeof(RibbonMetroDark), "MetroDark") { } } }
}

namespace Infragistics.Windows.Themes.Internal
{
    /// <summary>Registry of theme resource sets; subclasses add theirs when a grouping is asked for.</summary>
    public abstract class AssemblyResourceSetLoader
    {
        private static readonly List<ResourceSetLocator> Registered = new List<ResourceSetLocator>();

        public static IReadOnlyList<ResourceSetLocator> RegisteredResourceSets
        {
            get { lock (Registered) return Registered.ToList(); }
        }

        public static void RegisterResourceSet(ResourceSetLocator locator)
        {
            lock (Registered)
            {
                if (locator != null && !Registered.Contains(locator))
                    Registered.Add(locator);
            }
        }

        /// <summary>Registers this loader's sets of the grouping (null: all groupings).</summary>
        public void RegisterResourceSets(string groupingName) => OnRegisterResourceSets(groupingName);

        protected abstract void OnRegisterResourceSets(string groupingName);
    }
}
