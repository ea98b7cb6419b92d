// Stand-in of the phone's controls (System.Windows.Controls of Silverlight for Windows Phone), not the
// real ones: plain objects with their properties and events, no drawing.
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }

    /// <summary>
    /// In this stub these arguments list no added or removed items, while the platform's
    /// SelectionChangedEventArgs carries them in AddedItems and RemovedItems.
    /// </summary>
    public class SelectionChangedEventArgs : RoutedEventArgs { }

    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
    }

    public class ContentControl : Control
    {
        private object content;

        public object Content
        {
            get => content;
            set { content = value; Adopt(this, value); }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren => Content is FrameworkElement element ? new[] { element } : base.LogicalChildren;
    }

    public class Button : ButtonBase { }

    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }

        public Brush Background { get; set; }

        public UIElementCollection Children { get; }

        internal override IEnumerable<FrameworkElement> LogicalChildren => Children.OfType<FrameworkElement>();
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Grid : Panel { }

    public class Border : FrameworkElement
    {
        private UIElement child;

        public Brush BorderBrush { get; set; }

        public Thickness BorderThickness { get; set; }

        public UIElement Child
        {
            get => child;
            set { child = value; Adopt(this, value); }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren => Child is FrameworkElement element ? new[] { element } : base.LogicalChildren;
    }

    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
    }

    public class TextBox : Control
    {
        private string text = "";

        public string Text
        {
            get => text;
            set { text = value ?? ""; SelectionStart = text.Length; SelectionLength = 0; }
        }

        public int MaxLength { get; set; }

        public int SelectionStart { get; set; }

        public int SelectionLength { get; set; }

        public void SelectAll()
        {
            SelectionStart = 0;
            SelectionLength = text.Length;
        }

        /// <summary>Types over the selection; MaxLength (0: none) cuts what does not fit.</summary>
        internal void Type(string typed)
        {
            string rest = text.Remove(SelectionStart, SelectionLength);
            if (MaxLength > 0)
                typed = typed.Substring(0, Math.Max(0, Math.Min(typed.Length, MaxLength - rest.Length)));
            int caret = SelectionStart + typed.Length;
            Text = rest.Insert(SelectionStart, typed);
            SelectionStart = caret;
        }
    }

    public class Image : FrameworkElement
    {
        /// <summary>
        /// In this stub Source is a plain string path, while the platform's Image takes an
        /// ImageSource.
        /// </summary>
        public string Source { get; set; }
    }

    public class ProgressBar : RangeBase
    {
        public bool IsIndeterminate { get; set; }
    }

    public class Slider : RangeBase { }

    public class ListBox : Control
    {
        private IEnumerable itemsSource;
        private object selectedItem;

        public IEnumerable ItemsSource
        {
            get => itemsSource;
            set
            {
                if (itemsSource is INotifyCollectionChanged old)
                    old.CollectionChanged -= ItemsChanged;
                itemsSource = value;
                if (value is INotifyCollectionChanged changing)
                    changing.CollectionChanged += ItemsChanged;
                ItemsChanged(this, null);
            }
        }

        public DataTemplate ItemTemplate { get; set; }

        public object SelectedItem
        {
            get => selectedItem;
            set
            {
                if (Equals(value, selectedItem))
                    return;
                selectedItem = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
            }
        }

        public int SelectedIndex
        {
            get => Items.IndexOf(selectedItem);
            set => SelectedItem = value < 0 ? null : Items[value];
        }

        public event SelectionChangedEventHandler SelectionChanged;

        internal List<object> Items => itemsSource?.Cast<object>().ToList() ?? new List<object>();

        // the selected item left the list: the selection is cleared
        private void ItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (selectedItem != null && !Items.Contains(selectedItem))
                SelectedItem = null;
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        internal void OnClick() => Click?.Invoke(this, new RoutedEventArgs());
    }

    public class ToggleButton : ButtonBase
    {
        public bool? IsChecked { get; set; } = false;
    }

    public class RangeBase : Control
    {
        private double value;

        public double Minimum { get; set; }

        public double Maximum { get; set; } = 1;

        public double Value
        {
            get => value;
            set
            {
                double old = this.value;
                // This stub keeps Value exactly as it is set and does not keep it between Minimum
                // and Maximum, as the platform's RangeBase does.
                this.value = value;
                if (old != value)
                    ValueChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<double>());
            }
        }

        public event RoutedPropertyChangedEventHandler<double> ValueChanged;
    }

    /// <summary>An open popup is on screen above the page, until it is closed.</summary>
    public class Popup : FrameworkElement
    {
        private UIElement child;
        private bool isOpen;

        public UIElement Child
        {
            get => child;
            set { child = value; Adopt(this, value); }
        }

        public double VerticalOffset { get; set; }

        public double HorizontalOffset { get; set; }

        public bool IsOpen
        {
            get => isOpen;
            set
            {
                isOpen = value;
                PhoneStandIn.Host.Current.OpenPopups.Remove(this);
                if (value)
                    PhoneStandIn.Host.Current.OpenPopups.Add(this);
            }
        }

        internal override IEnumerable<FrameworkElement> LogicalChildren => Child is FrameworkElement element ? new[] { element } : base.LogicalChildren;
    }
}
