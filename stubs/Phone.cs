// Stand-in of the phone's own classes (Microsoft.Phone, its controls toolkit and its store tasks), not the
// real ones: the page, frame, pivot, context menu and application bar as plain objects, no drawing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using PhoneStandIn;

namespace Microsoft.Phone.Controls
{
    public class PhoneApplicationFrame : ContentControl
    {
        /// <summary>Creates the page whose XAML (embedded in the app) the URI names, and shows it.</summary>
        public bool Navigate(Uri source)
        {
            // Unlike the phone's frame, this stub raises no navigation events and keeps no back
            // stack, so the new page's OnNavigatedTo is never called.
            var xaml = XamlLoader.Read(Application.Current.GetType().Assembly, source.OriginalString.TrimStart('/'));
            string pageClass = (string)xaml.Root.Attribute(XamlLoader.X + "Class");
            Content = Activator.CreateInstance(Application.Current.GetType().Assembly.GetType(pageClass));
            return true;
        }
    }

    public class PhoneApplicationPage : ContentControl
    {
        public Shell.ApplicationBar ApplicationBar { get; set; }

        protected virtual void OnNavigatedFrom(NavigationEventArgs e) { }

        protected virtual void OnBackKeyPress(CancelEventArgs e) { }

        /// <summary>The hardware back key: true when the page lets the app close.</summary>
        internal bool BackKey()
        {
            var e = new CancelEventArgs();
            OnBackKeyPress(e);
            return !e.Cancel;
        }

        internal void NavigatedFrom() => OnNavigatedFrom(new NavigationEventArgs());
    }

    public class Pivot : Control
    {
        private object selectedItem;

        public Pivot() { Items = new UIElementCollection(this); }

        public object Title { get; set; }

        public UIElementCollection Items { get; }

        public object SelectedItem
        {
            get => selectedItem;
            set
            {
                if (value == selectedItem)
                    return;
                selectedItem = value;
                SelectionChanged?.Invoke(this, new SelectionChangedEventArgs());
            }
        }

        public int SelectedIndex
        {
            get => Items.IndexOf(selectedItem as UIElement);
            set => SelectedItem = Items[value];
        }

        public event SelectionChangedEventHandler SelectionChanged;

        internal override IEnumerable<FrameworkElement> LogicalChildren => Items.OfType<FrameworkElement>();

        // a pivot shows its first item when the page loads
        internal override void RaiseLoaded()
        {
            base.RaiseLoaded();
            if (selectedItem == null && Items.Count > 0)
                SelectedIndex = 0;
        }
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    public class ContextMenu : FrameworkElement
    {
        public ContextMenu() { Items = new UIElementCollection(this); }

        public UIElementCollection Items { get; }
    }

    public class MenuItem : Control
    {
        public object Header { get; set; }

        public event RoutedEventHandler Click;

        internal void OnClick() => Click?.Invoke(this, new RoutedEventArgs());
    }

    public static class ContextMenuService
    {
        public static ContextMenu GetContextMenu(DependencyObject element) => (element as FrameworkElement)?.contextMenu;

        public static void SetContextMenu(DependencyObject element, ContextMenu value) => ((FrameworkElement)element).contextMenu = value;
    }
}

namespace Microsoft.Phone.Shell
{
    public class ApplicationBar
    {
        /// <summary>
        /// This stub accepts any number of buttons, while the phone's ApplicationBar throws when a
        /// fifth button is added.
        /// </summary>
        public IList Buttons { get; } = new List<object>();

        public IList MenuItems { get; } = new List<object>();

        public bool IsVisible { get; set; } = true;
    }

    public class ApplicationBarMenuItem
    {
        public ApplicationBarMenuItem() { }

        public ApplicationBarMenuItem(string text) { Text = text; }

        public string Text { get; set; }

        public bool IsEnabled { get; set; } = true;

        public event EventHandler Click;

        internal void OnClick() => Click?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Here an icon button derives from the menu item, while on the phone they are separate classes
    /// that share the IApplicationBarMenuItem interface.
    /// </summary>
    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        public ApplicationBarIconButton() { }

        public ApplicationBarIconButton(Uri iconUri) { IconUri = iconUri; }

        public Uri IconUri { get; set; }
    }
}

namespace Microsoft.Phone.Tasks
{
    public class MarketplaceReviewTask
    {
        public void Show()
        {
            Host.Current.Print("[store] the review page of " + Application.Current.GetType().Assembly.GetName().Name + " opened");
        }
    }
}
