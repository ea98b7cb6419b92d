// Stand-in of the phone itself, not the real one: it starts the app on its start page, takes the user's
// commands one a line (tap, type, select, slide, hold, back, wait, screen), runs the UI thread's queue
// and timers between and during them, and prints what is on the screen and what the app shows.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using Microsoft.Xna.Framework.Audio;

namespace PhoneStandIn
{
    public sealed class Host
    {
        private readonly TextReader input;
        private readonly TextWriter output;
        private readonly Dispatcher dispatcher = new Dispatcher();
        private Action<string> prompt;
        private string[] promptAnswers;
        private TextBox focused;
        private bool closed;

        internal readonly List<Popup> OpenPopups = new List<Popup>();

        public Host(TextReader input, TextWriter output)
        {
            this.input = input;
            this.output = TextWriter.Synchronized(output);
        }

        /// <summary>The phone that runs the app now.</summary>
        public static Host Current { get; private set; }

        public PhoneApplicationPage Page { get; private set; }

        /// <summary>Starts the app, runs the commands of the input, and closes the app at its end.</summary>
        public int Run(Func<Application> createApp)
        {
            try
            {
                Start(createApp);
                string line;
                while (!closed && (line = input.ReadLine()) != null)
                    Execute(line);
                Close();
                return 0;
            }
            catch (Exception e)
            {
                Print("[phone] the app crashed: " + e);
                return 1;
            }
        }

        /// <summary>Creates the app, navigates its frame to the manifest's start page and loads it.</summary>
        public void Start(Func<Application> createApp)
        {
            Current = this;
            Dispatcher.Current = dispatcher;
            Microphone.Default = new Microphone();
            var app = createApp();
            var manifest = XamlLoader.Read(app.GetType().Assembly, "WMAppManifest.xml");
            string startPage = manifest.Descendants().First(e => e.Name.LocalName == "DefaultTask").Attribute("NavigationPage").Value;
            var frame = (PhoneApplicationFrame)app.RootVisual;
            frame.Navigate(new Uri("/" + startPage, UriKind.Relative));
            Page = (PhoneApplicationPage)frame.Content;
            Page.RaiseLoaded();
            dispatcher.Pump();
        }

        /// <summary>Closes the app as the back key does when the page lets it.</summary>
        public void Close()
        {
            if (closed)
                return;
            closed = true;
            Page.NavigatedFrom();
            Print("[phone] the app closed");
        }

        public void Execute(string line)
        {
            line = line.Trim();
            if (line.Length == 0 || closed)
                return;
            Print("> " + line);
            if (prompt == null)
                Command(line);
            else if (promptAnswers.Contains(line))
            {
                var answered = prompt;
                prompt = null;
                answered(line);
            }
            else
                Print("[phone] answer " + string.Join(" or ", promptAnswers));
            // Queued work and timers run only in Pump, which is called after each command and
            // during wait, while on a phone the UI thread runs them all the time.
            dispatcher.Pump();
        }

        internal void Print(string text) => output.WriteLine(text);

        /// <summary>The next input line that is one of the answers (the last answer at the end of input).</summary>
        internal string Answer(params string[] answers)
        {
            string line;
            while ((line = input.ReadLine()) != null)
            {
                line = line.Trim();
                Print("> " + line);
                if (answers.Contains(line))
                    return line;
                Print("[phone] answer " + string.Join(" or ", answers));
            }
            return answers.Last();
        }

        /// <summary>A page that the next input line answers, while the app goes on.</summary>
        internal void Prompt(Action<string> answer, params string[] answers)
        {
            prompt = answer;
            promptAnswers = answers;
        }

        #region Commands

        private void Command(string line)
        {
            string[] words = line.Split(' ', 2);
            string argument = words.Length > 1 ? words[1].Trim() : "";
            // a text box keeps the focus until something else is touched
            if (words[0] != "type" && words[0] != "wait" && words[0] != "screen")
                focused = null;
            switch (words[0])
            {
                case "tap": Tap(argument); break;
                case "type": Type(argument); break;
                case "select": Select(argument.Split(' ')); break;
                case "slide": Slide(argument); break;
                case "hold": Hold(argument); break;
                case "back":
                    if (Page.BackKey())
                        Close();
                    break;
                case "wait": Wait(int.Parse(argument, CultureInfo.InvariantCulture)); break;
                case "screen": Screen(); break;
                case "ok":
                case "cancel": Print("[phone] no message box is open"); break;
                default: Print("[phone] unknown command: " + words[0]); break;
            }
        }

        private void Tap(string name)
        {
            var inPopup = OpenPopups.SelectMany(p => Tree(p)).OfType<ButtonBase>().FirstOrDefault(b => Equals(b.Content, name));
            var bar = Page.ApplicationBar;
            var barItem = bar.Buttons.Cast<ApplicationBarMenuItem>().Concat(bar.MenuItems.Cast<ApplicationBarMenuItem>()).FirstOrDefault(b => b.Text == name);
            var target = inPopup ?? Page.FindName(name) as FrameworkElement;
            if (inPopup == null && barItem != null)
            {
                if (!bar.IsVisible)
                    Print("[phone] refused: the app bar is hidden");
                else if (!barItem.IsEnabled)
                    Print("[phone] refused: " + name + " is disabled");
                else
                    barItem.OnClick();
            }
            else if (Reachable(target, name) && target is ButtonBase button)
                button.OnClick();
        }

        private void Type(string text)
        {
            // Only a text box inside an open popup can be typed into here, while a phone also lets
            // the user type into a focused text box on the page.
            var box = OpenPopups.SelectMany(p => Tree(p)).OfType<TextBox>().FirstOrDefault();
            if (box == null)
                Print("[phone] no text box is open");
            else if (Reachable(box, "the text box"))
            {
                if (focused != box)
                {
                    focused = box;
                    box.RaiseGotFocus();
                }
                box.Type(text);
            }
        }

        // true when item words[1] of the list or pivot words[0] is tapped
        private bool Select(string[] words)
        {
            var target = Page.FindName(words[0]) as FrameworkElement;
            int index = int.Parse(words[1], CultureInfo.InvariantCulture);
            if (!Reachable(target, words[0]))
                return false;
            if (target is Pivot pivot && index < pivot.Items.Count)
                pivot.SelectedIndex = index;
            else if (target is ListBox list && index < list.Items.Count)
                list.SelectedIndex = index;
            else
            {
                Print("[phone] " + words[0] + " has no item " + index);
                return false;
            }
            return true;
        }

        private void Slide(string argument)
        {
            string[] words = argument.Split(' ');
            var slider = Page.FindName(words[0]) as Slider;
            if (Reachable(slider, words[0]))
                slider.Value = Math.Clamp(double.Parse(words[1], CultureInfo.InvariantCulture), slider.Minimum, slider.Maximum);
        }

        // holding an item presses it, which selects it, and opens its context menu
        private void Hold(string argument)
        {
            string[] words = argument.Split(' ', 3);
            var list = Page.FindName(words[0]) as ListBox;
            if (list == null)
                Print("[phone] there is no list " + words[0]);
            if (list == null || !Select(words))
                return;
            var menu = Tree(ItemView(list, list.SelectedItem)).Select(ContextMenuService.GetContextMenu).FirstOrDefault(m => m != null);
            var items = menu?.Items.OfType<MenuItem>().ToList() ?? new List<MenuItem>();
            Print("[context menu] " + string.Join(", ", items.Select(i => i.Header)));
            var chosen = items.FirstOrDefault(i => Equals(i.Header, words[2]));
            if (chosen == null)
                Print("[phone] the context menu has no " + words[2]);
            else
                chosen.OnClick();
        }

        private void Wait(int milliseconds)
        {
            var end = DateTime.UtcNow.AddMilliseconds(milliseconds);
            while (!closed && DateTime.UtcNow < end)
            {
                dispatcher.Pump();
                Thread.Sleep(5);
            }
        }

        // false, with the reason printed, when the user cannot touch the element
        private bool Reachable(FrameworkElement target, string name)
        {
            string reason = target == null ? "there is no " + name + " on the screen" : null;
            FrameworkElement child = null, top = null;
            for (var e = target; e != null && top != Page && reason == null; child = e, e = e.Parent)
            {
                top = e;
                if (e.Visibility == Visibility.Collapsed || e is Pivot pivot && child != null && pivot.SelectedItem != child)
                    reason = name + " is hidden";
                else if (e is Control control && !control.IsEnabled)
                    reason = name + " is disabled";
                else if (!e.IsHitTestVisible)
                    reason = name + " is dimmed";
            }
            if (reason == null && top != Page && !OpenPopups.Contains(top))
                reason = name + " is not on the screen";
            if (reason != null)
                Print("[phone] refused: " + reason);
            return reason == null;
        }

        #endregion

        #region Screen

        private void Screen()
        {
            Print("[screen]");
            Describe(Page.Content as FrameworkElement, "  ");
            foreach (var popup in OpenPopups)
            {
                Print("  popup:");
                Describe(popup.Child as FrameworkElement, "    ");
            }
            var bar = Page.ApplicationBar;
            if (!bar.IsVisible)
            {
                Print("  app bar: hidden");
                return;
            }
            Print("  app bar: " + string.Join(", ", bar.Buttons.Cast<ApplicationBarIconButton>().Select(b =>
                b.Text + " [" + Path.GetFileName(b.IconUri.OriginalString) + "]" + (b.IsEnabled ? "" : " (disabled)"))));
            Print("  menu: " + string.Join(", ", bar.MenuItems.Cast<ApplicationBarMenuItem>().Select(m => m.Text + (m.IsEnabled ? "" : " (disabled)"))));
        }

        private void Describe(FrameworkElement element, string indent)
        {
            if (element == null || element.Visibility == Visibility.Collapsed)
                return;
            string name = element.Name == null ? "" : " " + element.Name;
            string disabled = element is Control control && !control.IsEnabled ? " (disabled)" : "";
            if (!element.IsHitTestVisible || element.Opacity < 1)
                Print(indent + "(dimmed from here:" + name + ")");
            switch (element)
            {
                case Pivot pivot:
                    Print(indent + "pivot" + name + ": " + pivot.Title + " | " + string.Join(" ", pivot.Items.OfType<PivotItem>().Select(i =>
                        i == pivot.SelectedItem ? "[" + i.Header + "]" : i.Header)));
                    Describe(pivot.SelectedItem as FrameworkElement, indent);
                    return;
                case TextBlock text:
                    if (text.Text.Trim().Length > 0)
                        Print(indent + "text" + name + ": " + OneLine(text.Text));
                    return;
                case Image image:
                    Print(indent + "image" + name + ": " + image.Source);
                    return;
                case ToggleButton toggle:
                    Print(indent + "toggle" + name + ": " + toggle.Content + (toggle.IsChecked == true ? " on" : " off") + disabled);
                    return;
                case ButtonBase button:
                    Print(indent + "button" + name + ": " + button.Content + disabled);
                    return;
                case TextBox box:
                    Print(indent + "text box" + name + ": " + box.Text + disabled);
                    return;
                case ProgressBar bar:
                    Print(indent + "progress" + name + ": " + (bar.IsIndeterminate ? "busy" : bar.Value + " of " + bar.Maximum));
                    return;
                case Slider slider:
                    Print(indent + "slider" + name + ": " + slider.Value + " (" + slider.Minimum + " to " + slider.Maximum + ")" + disabled);
                    return;
                case ListBox list:
                    Print(indent + "list" + name + ":" + (list.Items.Count == 0 ? " empty" : ""));
                    foreach (var item in list.Items)
                        Print(indent + (item == list.SelectedItem ? "  * " : "  - ") + string.Join(" | ",
                            Tree(ItemView(list, item)).OfType<TextBlock>().Where(t => t.Visibility == Visibility.Visible).Select(t => OneLine(t.Text))));
                    return;
            }
            foreach (var child in element.LogicalChildren)
                Describe(child, indent);
        }

        private static string OneLine(string text) => string.Join(" / ", text.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0));

        // the item as the list's template shows it
        private static FrameworkElement ItemView(ListBox list, object item)
        {
            var view = list.ItemTemplate?.LoadContent() as FrameworkElement ?? new TextBlock { Text = item.ToString() };
            view.DataContext = item;
            return view;
        }

        private static IEnumerable<FrameworkElement> Tree(FrameworkElement element) =>
            new[] { element }.Concat(element.LogicalChildren.SelectMany(Tree));

        #endregion
    }
}
