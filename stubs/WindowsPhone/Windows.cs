// Stand-in for the Windows Phone 7.1 runtime: the System.Windows types that the clock and the
// ad control use, with plain behaviour (see README.md).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using WindowsPhone;

namespace System.Windows {
    public class DependencyObject {
        private readonly Dictionary<DependencyProperty, object> values = new Dictionary<DependencyProperty, object>();
        internal event Action<DependencyProperty> Changed;

        public object GetValue(DependencyProperty dp) {
            object value;
            return values.TryGetValue(dp, out value) ? value : dp.DefaultValue;
        }

        public void SetValue(DependencyProperty dp, object value) {
            object old = GetValue(dp);
            values[dp] = value;
            if (Equals(old, value)) return;
            // Only NewValue is filled in. Silverlight's change arguments also carry OldValue and
            // Property.
            dp.Callback?.Invoke(this, new DependencyPropertyChangedEventArgs { NewValue = value });
            Changed?.Invoke(dp);
        }
    }

    public class DependencyProperty {
        private static readonly List<DependencyProperty> registered = new List<DependencyProperty>();
        internal string Name;
        internal Type OwnerType;
        internal object DefaultValue;
        internal Action<DependencyObject, DependencyPropertyChangedEventArgs> Callback;

        public static DependencyProperty Register(string name, Type propertyType, Type ownerType, PropertyMetadata typeMetadata) {
            var dp = new DependencyProperty {
                Name = name, OwnerType = ownerType, Callback = typeMetadata.Callback,
                DefaultValue = typeMetadata.DefaultValue ?? (propertyType.IsValueType ? Activator.CreateInstance(propertyType) : null)
            };
            registered.Add(dp);
            return dp;
        }

        internal static DependencyProperty Find(DependencyObject owner, string name) {
            return registered.First(p => p.Name == name && p.OwnerType.IsInstanceOfType(owner));
        }
    }

    public class PropertyMetadata {
        internal object DefaultValue;
        internal Action<DependencyObject, DependencyPropertyChangedEventArgs> Callback;

        public PropertyMetadata(object defaultValue, Action<DependencyObject, DependencyPropertyChangedEventArgs> propertyChangedCallback) {
            DefaultValue = defaultValue;
            Callback = propertyChangedCallback;
        }

        public PropertyMetadata(Action<DependencyObject, DependencyPropertyChangedEventArgs> propertyChangedCallback) : this(null, propertyChangedCallback) { }
    }

    public class DependencyPropertyChangedEventArgs {
        public object NewValue { get; internal set; }
    }

    public enum Visibility { Visible, Collapsed }

    public struct Rect {
        public Rect(double x, double y, double width, double height) : this() {
            X = x; Y = y; Width = width; Height = height;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
        public double Width { get; private set; }
        public double Height { get; private set; }
    }

    public class RoutedEventArgs : EventArgs { }

    public class UIElement : DependencyObject {
        public static readonly DependencyProperty VisibilityProperty =
            DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), new PropertyMetadata(Visibility.Visible, null));
        internal UIElement parent;
        internal readonly List<UIElement> kids = new List<UIElement>();

        public Visibility Visibility {
            get { return (Visibility)GetValue(VisibilityProperty); }
            set { SetValue(VisibilityProperty, value); }
        }

        /// <summary>
        /// Opacity and IsHitTestVisible are plain properties here, unlike Silverlight, where they
        /// are dependency properties. Changing them raises no Changed event and no callback.
        /// </summary>
        public double Opacity { get; set; } = 1;
        public bool IsHitTestVisible { get; set; } = true;
        public event EventHandler<MouseButtonEventArgs> MouseLeftButtonDown;
        public event EventHandler<MouseButtonEventArgs> MouseLeftButtonUp;
        public event EventHandler<MouseEventArgs> MouseLeave;

        /// <summary>Every element lies at its parent's origin, so the transform moves nothing.</summary>
        public GeneralTransform TransformToVisual(UIElement visual) {
            return new GeneralTransform();
        }

        internal void Add(UIElement child) {
            child.parent = this;
            kids.Add(child);
        }

        /// <summary>Mouse down, then up, each bubbling to the parents until Handled.</summary>
        internal void Tap() {
            var down = new MouseButtonEventArgs();
            for (var e = this; e != null && !down.Handled; e = e.parent) e.MouseLeftButtonDown?.Invoke(e, down);
            var up = new MouseButtonEventArgs();
            for (var e = this; e != null && !up.Handled; e = e.parent) e.MouseLeftButtonUp?.Invoke(e, up);
        }
    }

    public class FrameworkElement : UIElement {
        public string Name { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public DependencyObject Parent { get { return parent; } }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public event EventHandler<RoutedEventArgs> Loaded;
        public event EventHandler<RoutedEventArgs> Unloaded;

        /// <summary>Without Width or Height an element takes its parent's size.</summary>
        public double ActualWidth {
            get { return double.IsNaN(Width) ? ((FrameworkElement)parent)?.ActualWidth ?? 0 : Width; }
        }

        public double ActualHeight {
            get { return double.IsNaN(Height) ? ((FrameworkElement)parent)?.ActualHeight ?? 0 : Height; }
        }

        /// <summary>Searches the whole tree below, templates included.</summary>
        public object FindName(string name) {
            if (Name == name) return this;
            return kids.Select(k => ((FrameworkElement)k).FindName(name)).FirstOrDefault(found => found != null);
        }

        public void SetBinding(DependencyProperty dp, Binding binding) {
            // Only Binding.Source and a Path that names one dependency property on it are read,
            // and the value flows one way. Silverlight also resolves a binding through DataContext
            // when Source is unset, and it accepts nested paths; this stub does neither.
            var source = (DependencyObject)binding.Source;
            var sourceProperty = DependencyProperty.Find(source, binding.Path);
            SetValue(dp, source.GetValue(sourceProperty));
            source.Changed += changed => {
                if (changed == sourceProperty) SetValue(dp, source.GetValue(sourceProperty));
            };
        }

        public virtual void OnApplyTemplate() { }

        /// <summary>Applies the templates, then raises Loaded (or Unloaded), down the tree.</summary>
        internal void Load(bool loaded) {
            if (loaded) (this as Control)?.ApplyTemplate();
            (loaded ? Loaded : Unloaded)?.Invoke(this, new RoutedEventArgs());
            foreach (FrameworkElement kid in kids.ToList()) kid.Load(loaded);
        }
    }

    /// <summary>An element's lookup falls back to the application's resources.</summary>
    public class ResourceDictionary : Dictionary<object, object> {
        public new object this[object key] {
            get {
                object value;
                if (TryGetValue(key, out value) || this == Application.Current.Resources) return value;
                return Application.Current.Resources[key];
            }
            set { base[key] = value; }
        }
    }

    public class Style {
        public Type TargetType { get; set; }
        public List<Setter> Setters { get; } = new List<Setter>();
    }

    public class Setter {
        public string Property { get; set; }
        public object Value { get; set; }
    }

    public class Application {
        public Application() {
            Current = this;
        }

        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; } = new ResourceDictionary();
        public IList ApplicationLifetimeObjects { get; } = new List<object>();
        public UIElement RootVisual { get; set; }
        public SilverlightHost Host { get; } = new SilverlightHost();
        public event EventHandler<ApplicationUnhandledExceptionEventArgs> UnhandledException;

        public static void LoadComponent(object component, Uri resourceLocator) {
            XamlReader.LoadComponent(component, resourceLocator);
        }

        internal bool HandleUnhandled() {
            var args = new ApplicationUnhandledExceptionEventArgs();
            UnhandledException?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class ApplicationUnhandledExceptionEventArgs : EventArgs {
        public bool Handled { get; set; }
    }

    public class SilverlightHost {
        public Settings Settings { get; } = new Settings();
    }

    public class Settings {
        public bool EnableFrameRateCounter { get; set; }
    }

    public enum MessageBoxButton { OKCancel }

    public enum MessageBoxResult { OK, Cancel }

    public static class MessageBox {
        /// <summary>Prints the question and reads `ok` or `cancel`.</summary>
        public static MessageBoxResult Show(string messageBoxText, string caption, MessageBoxButton button) {
            Emulator.Out.WriteLine(caption + ": " + messageBoxText + " (ok/cancel)");
            return Emulator.In.ReadLine()?.Trim() == "ok" ? MessageBoxResult.OK : MessageBoxResult.Cancel;
        }
    }
}

namespace System.ComponentModel {
    public static class DesignerProperties {
        /// <summary>The stand-in is never a designer.</summary>
        public static bool IsInDesignTool { get { return false; } }
    }
}
