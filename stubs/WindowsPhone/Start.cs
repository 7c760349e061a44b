// Stand-in for the Windows Phone 7.1 runtime: the phone's start, which runs an app and reads
// the user's commands a line each, and its XAML reader (see README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;

namespace WindowsPhone {
    public static class Emulator {
        internal static TextReader In;
        internal static TextWriter Out;
        internal static PhoneApplicationFrame Frame;
        private static bool closed;

        /// <summary>Runs the app until the input ends or the back key leaves its first page.</summary>
        public static void Run(Application app, string[] args, TextReader input, TextWriter output) {
            Start(app, args, input, output);
            var dispatcher = Dispatcher.Current;
            var done = new SemaphoreSlim(0);
            Action<Action> invoke = action => {
                dispatcher.Post(state => { action(); done.Release(); }, null);
                done.Wait();
            };
            new Thread(() => {
                string line;
                while ((line = input.ReadLine()) != null) {
                    invoke(() => Command(line));
                    // What the command set off (a tick of the app's timers) settles before the screen shows.
                    Thread.Sleep(50);
                    invoke(Print);
                }
                invoke(Close);
            }) { IsBackground = true }.Start();
            dispatcher.Run(() => closed);
        }

        /// <summary>Makes the dispatcher, the theme and the launch, then opens the manifest's first page.</summary>
        internal static void Start(Application app, string[] args, TextReader input, TextWriter output) {
            In = input;
            Out = output;
            closed = false;
            DeviceStatus.PowerSource = PowerSource.Battery;
            Dispatcher.Current = new Dispatcher();
            SynchronizationContext.SetSynchronizationContext(Dispatcher.Current);
            bool light = args.Contains("light");
            app.Resources["PhoneLightThemeVisibility"] = light ? Visibility.Visible : Visibility.Collapsed;
            app.Resources["PhoneDarkThemeVisibility"] = light ? Visibility.Collapsed : Visibility.Visible;
            // The phone's time formats put a plain space before the AM/PM marker.
            var culture = (CultureInfo)CultureInfo.CurrentCulture.Clone();
            culture.DateTimeFormat.LongTimePattern = culture.DateTimeFormat.LongTimePattern.Replace('\u202F', ' ');
            CultureInfo.CurrentCulture = culture;
            PhoneApplicationService.Current.Launch();
            var manifest = XamlReader.Resource(app.GetType().Assembly, "Properties/WMAppManifest.xml");
            var task = manifest.Descendants().First(e => e.Name.LocalName == "DefaultTask");
            Frame.Navigate(new Uri("/" + task.Attribute("NavigationPage").Value, UriKind.Relative));
        }

        internal static void Command(string line) {
            var words = line.Trim().Split(' ');
            switch (words[0]) {
                case "tap":
                    var element = Frame.Page.FindName(words[1]) as UIElement;
                    if (element != null) element.Tap();
                    else Frame.Page.ApplicationBar?.Buttons.FirstOrDefault(b => b.Text == words[1])?.OnClick();
                    break;
                case "back":
                    if (Frame.CanGoBack) Frame.GoBack();
                    else Close();
                    break;
                case "power":
                    DeviceStatus.PowerSource = words[1] == "external" ? PowerSource.External : PowerSource.Battery;
                    break;
            }
        }

        private static void Close() {
            PhoneApplicationService.Current.Close();
            closed = true;
        }

        private static void Print() {
            Out.WriteLine("--- " + Frame.Page.GetType().Name + " ---");
            Print(Frame.Page);
            var bar = Frame.Page.ApplicationBar;
            if (bar != null && bar.IsVisible) Out.WriteLine("appbar: " + string.Join(" | ", bar.Buttons.Select(b => b.Text)));
            Out.WriteLine("idle detection: " + PhoneApplicationService.Current.UserIdleDetectionMode);
        }

        private static void Print(FrameworkElement e) {
            if (e.Visibility != Visibility.Visible) return;
            if (e is TextBlock) Out.WriteLine(e.Name == null ? ((TextBlock)e).Text : e.Name + ": " + ((TextBlock)e).Text);
            if (e is Image && e.Name != null) Out.WriteLine(e.Name + ": image");
            foreach (FrameworkElement kid in e.kids) Print(kid);
        }
    }

    /// <summary>
    /// Reads the XAML that the markup compiler embedded: elements, attributes, property elements,
    /// content, x:Name, x:Key, events bound to the component's methods, {StaticResource} and
    /// {Binding Path=a.b, Source=...}.
    /// </summary>
    internal class XamlReader {
        private static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2006/xaml";
        private readonly Assembly assembly;
        private readonly object component;
        private readonly Dictionary<string, object> names;
        private readonly Stack<object> building = new Stack<object>();

        private XamlReader(Assembly assembly, object component, Dictionary<string, object> names) {
            this.assembly = assembly;
            this.component = component;
            this.names = names;
        }

        internal static void LoadComponent(object component, Uri uri) {
            Assembly assembly;
            var root = Document(uri, out assembly);
            new XamlReader(assembly, component, new Dictionary<string, object>()).Fill(component, root);
        }

        internal static Type ClassOf(Uri uri) {
            Assembly assembly;
            var root = Document(uri, out assembly);
            return assembly.GetType(root.Attribute(X + "Class").Value, true);
        }

        internal static ResourceDictionary Theme(Assembly assembly) {
            var root = Resource(assembly, "Themes/Generic.xaml");
            return (ResourceDictionary)new XamlReader(assembly, null, new Dictionary<string, object>()).Create(root);
        }

        internal static UIElement Instantiate(ControlTemplate template, Control control, Dictionary<string, object> names) {
            return (UIElement)new XamlReader(template.Assembly, control, names).Create(template.Content);
        }

        /// <summary>"/clock;component/MainPage.xaml", or "/MainPage.xaml" in the application's assembly.</summary>
        private static XElement Document(Uri uri, out Assembly assembly) {
            var path = uri.OriginalString.TrimStart('/');
            int i = path.IndexOf(";component/");
            assembly = i < 0 ? Application.Current.GetType().Assembly : Assembly.Load(path.Substring(0, i));
            return Resource(assembly, i < 0 ? path : path.Substring(i + 11));
        }

        /// <summary>An XML file that the build embedded under its path.</summary>
        internal static XElement Resource(Assembly assembly, string path) {
            return XDocument.Load(assembly.GetManifestResourceStream(path)).Root;
        }

        private object Create(XElement e) {
            var created = Activator.CreateInstance(TypeOf(e.Name));
            Fill(created, e);
            return created;
        }

        private void Fill(object target, XElement e) {
            var template = target as ControlTemplate;
            if (template != null) {
                template.Content = e.Elements().Single();
                template.Assembly = assembly;
                return;
            }
            building.Push(target);
            var type = target.GetType();
            foreach (var a in e.Attributes().Where(a => !a.IsNamespaceDeclaration && a.Name != X + "Class" && a.Name != X + "Key")) {
                var ev = type.GetEvent(a.Name.LocalName);
                if (a.Name == X + "Name") {
                    names[a.Value] = target;
                    if (target is FrameworkElement) ((FrameworkElement)target).Name = a.Value;
                } else if (ev != null) {
                    var method = component.GetType().GetMethod(a.Value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    ev.AddEventHandler(target, Delegate.CreateDelegate(ev.EventHandlerType, component, method));
                } else {
                    var property = type.GetProperty(a.Name.LocalName);
                    property.SetValue(target, Value(a.Value, property.PropertyType, e));
                }
            }
            foreach (var child in e.Elements()) {
                int dot = child.Name.LocalName.IndexOf('.');
                if (dot < 0) {
                    Add(target, child);
                    continue;
                }
                var property = type.GetProperty(child.Name.LocalName.Substring(dot + 1));
                var current = property.GetValue(target);
                foreach (var item in child.Elements()) {
                    if (current is IDictionary || current is IList) Add(current, item);
                    else property.SetValue(target, Create(item));
                }
            }
            building.Pop();
        }

        private void Add(object parent, XElement e) {
            var child = Create(e);
            if (parent is ResourceDictionary) ((ResourceDictionary)parent)[(object)(string)e.Attribute(X + "Key") ?? ((Style)child).TargetType] = child;
            else if (parent is Style) ((Style)parent).Setters.Add((Setter)child);
            else if (parent is IList) ((IList)parent).Add(child);
            else ((UIElement)parent).Add((UIElement)child);
        }

        private object Value(string text, Type type, XElement e) {
            if (text.StartsWith("{")) return Markup(text);
            if (type == typeof(Type)) return TypeOf(e.GetNamespaceOfPrefix(text.Split(':')[0]) + text.Split(':')[1]);
            if (type.IsEnum) return Enum.Parse(type, text);
            // Other attribute values go only through Convert.ChangeType, so values that XAML turns
            // into brushes, thicknesses or other objects by type converter fail here.
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        private object Markup(string text) {
            var inner = text.Substring(1, text.Length - 2).Trim();
            var key = inner.Substring(inner.IndexOf(' ') + 1).Trim();
            if (inner.StartsWith("StaticResource")) {
                var owner = building.OfType<FrameworkElement>().FirstOrDefault(f => f.Resources.ContainsKey(key));
                return owner != null ? owner.Resources[key] : Application.Current.Resources[key];
            }
            // A binding is turned once, while the markup is read, into the value at its path; no
            // Binding object is kept, so unlike Silverlight the property does not follow later
            // changes of the source.
            var value = Markup(Regex.Match(inner, @"Source=(\{[^}]*\})").Groups[1].Value);
            foreach (var name in Regex.Match(inner, @"Path=([\w.]+)").Groups[1].Value.Split('.')) {
                value = value.GetType().GetProperty(name).GetValue(value);
            }
            return value;
        }

        private Type TypeOf(XName name) {
            var ns = name.NamespaceName;
            if (!ns.StartsWith("clr-namespace:")) {
                return typeof(UIElement).Assembly.GetTypes().First(t => t.Name == name.LocalName && t.Namespace.StartsWith("System.Windows"));
            }
            var parts = ns.Substring(14).Split(";assembly=");
            return (parts.Length > 1 ? Assembly.Load(parts[1]) : assembly).GetType(parts[0] + "." + name.LocalName, true);
        }
    }
}
