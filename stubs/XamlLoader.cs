// Stand-in of the phone's XAML reader, not the real one: builds the elements of a XAML file. Attributes
// set properties or hook events to the root's handlers; property elements, the attached
// ContextMenuService.ContextMenu, x:Name, x:Key resources, {StaticResource}, {Binding Path} and
// {Binding Path, Source=...} are understood. A DataTemplate keeps its XAML and is built for each item.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Linq;
using Microsoft.Phone.Controls;

namespace PhoneStandIn
{
    internal sealed class XamlLoader
    {
        internal static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private const string Presentation = "http://schemas.microsoft.com/winfx/2006/xaml/presentation";
        private static readonly Dictionary<XName, Type> types = new Dictionary<XName, Type>();

        private readonly object root;
        private readonly Dictionary<string, object> names = new Dictionary<string, object>();
        private readonly List<ResourceDictionary> scopes = new List<ResourceDictionary>();

        /// <param name="root">the object whose methods handle the XAML's events</param>
        internal XamlLoader(object root) { this.root = root; }

        internal static XDocument Read(Assembly assembly, string resource)
        {
            using (var stream = assembly.GetManifestResourceStream(resource)
                ?? throw new FileNotFoundException(resource + " is not embedded in " + assembly.GetName().Name))
                return XDocument.Load(stream);
        }

        internal object Create(XElement xml)
        {
            Type type = ResolveType(xml.Name);
            if (type == typeof(DataTemplate))
                return new DataTemplate { content = xml.Elements().First(), root = root };
            object created = Activator.CreateInstance(type);
            Load(created, xml);
            return created;
        }

        internal void Load(object target, XElement xml)
        {
            int scopeCount = scopes.Count;
            foreach (var attribute in xml.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name.Namespace != X))
                SetAttribute(target, attribute.Name.LocalName, attribute.Value);
            if (xml.Attribute(X + "Name") is XAttribute name)
            {
                names[name.Value] = target;
                ((FrameworkElement)target).Name = name.Value;
            }
            foreach (var child in xml.Elements())
            {
                int dot = child.Name.LocalName.IndexOf('.');
                if (dot < 0)
                {
                    AddContent(target, Create(child));
                    continue;
                }
                Type owner = ResolveType(child.Name.Namespace + child.Name.LocalName.Substring(0, dot));
                string property = child.Name.LocalName.Substring(dot + 1);
                PropertyInfo info = target.GetType().GetProperty(property);
                if (!owner.IsInstanceOfType(target))
                    owner.GetMethod("Set" + property).Invoke(null, new[] { target, Create(child.Elements().First()) });
                else if (info.GetValue(target) is ResourceDictionary resources)
                {
                    foreach (var resource in child.Elements())
                        resources[(string)resource.Attribute(X + "Key")] = Create(resource);
                    scopes.Add(resources);
                }
                else
                    info.SetValue(target, Create(child.Elements().First()));
            }
            scopes.RemoveRange(scopeCount, scopes.Count - scopeCount);
            if (target == root && root is FrameworkElement element)
                element.names = names;
        }

        private void SetAttribute(object target, string name, string value)
        {
            if (target.GetType().GetEvent(name) is EventInfo handled)
            {
                var handler = root.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                handled.AddEventHandler(target, Delegate.CreateDelegate(handled.EventHandlerType, root, handler));
                return;
            }
            PropertyInfo property = target.GetType().GetProperty(name)
                ?? throw new MissingMemberException(target.GetType().Name, name);
            if (!value.StartsWith("{"))
                SetValue(target, property, value);
            else if (value.StartsWith("{StaticResource"))
                SetValue(target, property, Markup(value));
            else
            {
                var binding = ParseMarkup(value);
                string path = binding.TryGetValue("", out var p) ? p : binding.TryGetValue("Path", out p) ? p : "";
                if (binding.TryGetValue("Source", out var source))
                    SetValue(target, property, Eval(Markup(source), path));
                else
                {
                    // {Binding Path} reads the DataContext, now and whenever it is set
                    var element = (FrameworkElement)target;
                    // These bindings are read again only when a DataContext is set. Silverlight
                    // bindings also follow the source's INotifyPropertyChanged events, which
                    // nothing here listens to, and a Source binding above is read once, at load.
                    element.bindings.Add((property, path));
                    if (element.DataContext != null)
                        SetValue(target, property, Eval(element.DataContext, path));
                }
            }
        }

        // the value of {StaticResource Key}: the nearest resources first, then the application's
        private object Markup(string value)
        {
            string key = ParseMarkup(value)[""];
            for (int i = scopes.Count - 1; i >= 0; i--)
                if (scopes[i].TryGetValue(key, out var found))
                    return found;
            return Application.Current.Resources.TryGetValue(key, out var resource) ? resource
                : throw new KeyNotFoundException("StaticResource " + key + " is not defined");
        }

        // {Kind positional, Key=Value, ...}; a value may itself be {...}
        private static Dictionary<string, string> ParseMarkup(string text)
        {
            var arguments = new Dictionary<string, string>();
            string body = text.Substring(1, text.Length - 2).Trim();
            int start = body.IndexOf(' ') + 1, depth = 0;
            if (start == 0)
                return arguments;
            for (int i = start; i <= body.Length; i++)
            {
                if (i == body.Length || (body[i] == ',' && depth == 0))
                {
                    string part = body.Substring(start, i - start).Trim();
                    int equals = part.IndexOf('='), brace = part.IndexOf('{');
                    if (equals > 0 && (brace < 0 || equals < brace))
                        arguments[part.Substring(0, equals).Trim()] = part.Substring(equals + 1).Trim();
                    else
                        arguments[""] = part;
                    start = i + 1;
                }
                else if (body[i] == '{')
                    depth++;
                else if (body[i] == '}')
                    depth--;
            }
            return arguments;
        }

        internal static object Eval(object source, string path)
        {
            foreach (string name in path.Split('.', StringSplitOptions.RemoveEmptyEntries))
            {
                if (source == null)
                    return null;
                var property = source.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static);
                source = property.GetValue(property.GetMethod.IsStatic ? null : source);
            }
            return source;
        }

        internal static void SetValue(object target, PropertyInfo property, object value)
        {
            Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
            if (value != null && !type.IsInstanceOfType(value))
            {
                string text = value.ToString();
                if (type.IsEnum)
                    value = Enum.Parse(type, text);
                else if (type == typeof(Thickness))
                {
                    // Only one or four comma-separated numbers are read, while Silverlight's
                    // Thickness syntax also takes two numbers and spaces as separators.
                    double[] sides = text.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    value = sides.Length == 1 ? new Thickness(sides[0]) : new Thickness(sides[0], sides[1], sides[2], sides[3]);
                }
                else
                    value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            }
            property.SetValue(target, value);
        }

        private static void AddContent(object target, object content)
        {
            // Silverlight finds where content goes from each type's ContentProperty attribute;
            // this stub knows only these five kinds and throws for any other.
            switch (target)
            {
                case Panel panel: panel.Children.Add((UIElement)content); break;
                case Pivot pivot: pivot.Items.Add((UIElement)content); break;
                case ContextMenu menu: menu.Items.Add((UIElement)content); break;
                case Border border: border.Child = (UIElement)content; break;
                case ContentControl control: control.Content = content; break;
                default: throw new InvalidOperationException(target.GetType().Name + " takes no content");
            }
        }

        private static Type ResolveType(XName name)
        {
            if (types.TryGetValue(name, out var known))
                return known;
            // The presentation namespace is searched only in these three CLR namespaces, while
            // Silverlight also maps it to others, such as System.Windows.Media and
            // System.Windows.Shapes.
            string[] namespaces = name.NamespaceName == Presentation
                ? new[] { "System.Windows.Controls", "System.Windows.Controls.Primitives", "System.Windows" }
                : new[] { name.NamespaceName.Substring("clr-namespace:".Length).Split(';')[0] };
            Type type = (from ns in namespaces
                         from assembly in AppDomain.CurrentDomain.GetAssemblies()
                         let found = assembly.GetType(ns + "." + name.LocalName)
                         where found != null
                         select found).FirstOrDefault()
                ?? throw new TypeLoadException("XAML names an unknown type " + name);
            return types[name] = type;
        }
    }
}
