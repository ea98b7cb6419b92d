// Stand-in of the phone's UI platform (System.Windows of Silverlight for Windows Phone), not the real
// one: plain objects with the members the app calls, no drawing. PhoneStandIn.Host shows and taps them.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using PhoneStandIn;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }

    public enum HorizontalAlignment { Left, Center, Right, Stretch }

    public enum MessageBoxButton { OK, OKCancel }

    public enum MessageBoxResult { None = 0, OK = 1, Cancel = 2 }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;

        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }

        public Thickness(double left, double top, double right, double bottom)
        {
            Left = left; Top = top; Right = right; Bottom = bottom;
        }
    }

    public class Style { }

    public class ResourceDictionary : Dictionary<object, object> { }

    public class RoutedEventArgs : EventArgs { }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs { }

    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);

    public class DependencyObject
    {
        public Dispatcher Dispatcher { get; } = Dispatcher.Current;
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }

        public double Opacity { get; set; } = 1;

        public bool IsHitTestVisible { get; set; } = true;

        public event RoutedEventHandler GotFocus;

        internal void RaiseGotFocus() => GotFocus?.Invoke(this, new RoutedEventArgs());
    }

    public class FrameworkElement : UIElement
    {
        private object dataContext;

        // x:Name scope of a XAML root, and the {Binding} expressions that read the DataContext
        internal Dictionary<string, object> names;
        internal readonly List<(PropertyInfo Property, string Path)> bindings = new List<(PropertyInfo, string)>();
        internal ContextMenu contextMenu;

        public string Name { get; set; }

        public double Width { get; set; } = double.NaN;

        public Thickness Margin { get; set; }

        public HorizontalAlignment HorizontalAlignment { get; set; }

        public Style Style { get; set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public FrameworkElement Parent { get; internal set; }

        public object DataContext
        {
            get => dataContext ?? Parent?.DataContext;
            set { dataContext = value; Rebind(); }
        }

        public event RoutedEventHandler Loaded;

        public object FindName(string name)
        {
            if (names != null && names.TryGetValue(name, out var element))
                return element;
            return Parent?.FindName(name);
        }

        internal virtual IEnumerable<FrameworkElement> LogicalChildren => Array.Empty<FrameworkElement>();

        internal void Rebind()
        {
            foreach (var binding in bindings)
                XamlLoader.SetValue(this, binding.Property, XamlLoader.Eval(DataContext, binding.Path));
            foreach (var child in LogicalChildren)
                child.Rebind();
        }

        internal virtual void RaiseLoaded()
        {
            Loaded?.Invoke(this, new RoutedEventArgs());
            foreach (var child in new List<FrameworkElement>(LogicalChildren))
                child.RaiseLoaded();
        }

        internal static void Adopt(FrameworkElement parent, object child)
        {
            if (child is FrameworkElement element)
                element.Parent = parent;
        }
    }

    public class UIElementCollection : Collection<UIElement>
    {
        private readonly FrameworkElement owner;

        internal UIElementCollection(FrameworkElement owner) { this.owner = owner; }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            FrameworkElement.Adopt(owner, item);
        }
    }

    public class DataTemplate
    {
        internal Xml.Linq.XElement content;
        internal object root;

        public DependencyObject LoadContent() => (DependencyObject)new XamlLoader(root).Create(content);
    }

    public class Application
    {
        public Application()
        {
            Current = this;
            // the phone theme's resources that the app looks up
            Resources["PhoneBorderBrush"] = new Media.Brush();
            Resources["PhoneBackgroundBrush"] = new Media.Brush();
            Resources["PhoneTextTitle2Style"] = new Style();
            Resources["PhoneTextTitle3Style"] = new Style();
        }

        public static Application Current { get; private set; }

        public ResourceDictionary Resources { get; } = new ResourceDictionary();

        public UIElement RootVisual { get; set; }

        /// <summary>Builds the component from its XAML, embedded in the component's assembly.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            string path = resourceLocator.OriginalString;
            string resource = path.Substring(path.IndexOf(";component/", StringComparison.Ordinal) + 11);
            new XamlLoader(component).Load(component, XamlLoader.Read(component.GetType().Assembly, resource).Root);
        }
    }

    public static class MessageBox
    {
        /// <summary>Prints the box; an OK and Cancel box takes the next input line as its answer.</summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button)
        {
            var host = Host.Current;
            host.Print("[message box: " + caption + "]");
            foreach (string line in messageBoxText.Trim('\r', '\n').Split('\n'))
                host.Print("  " + line.TrimEnd('\r'));
            // The phone's MessageBox.Show blocks until the user taps a button; this stub returns
            // OK for an OK box right after printing it, and never returns None.
            if (button == MessageBoxButton.OK)
            {
                host.Print("[OK]");
                return MessageBoxResult.OK;
            }
            host.Print("[OK] [Cancel] (answer ok or cancel)");
            return host.Answer("ok", "cancel") == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }
    }
}

namespace System.Windows.Media
{
    public class Brush { }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs { }
}
