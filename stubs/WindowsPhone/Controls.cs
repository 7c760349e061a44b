// Stand-in for the Windows Phone 7.1 runtime: controls, binding, input, media, animation,
// navigation and the dispatcher, with plain behaviour (see README.md).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using WindowsPhone;

namespace System.Windows.Controls {
    public class Control : FrameworkElement {
        private Dictionary<string, object> templateNames;

        protected object DefaultStyleKey { get; set; }
        public ControlTemplate Template { get; set; }

        /// <summary>
        /// Before ApplyTemplate has run, templateNames is null and TryGetValue throws a
        /// NullReferenceException in this stub, unlike Silverlight, which returns null when there
        /// is no template child.
        /// </summary>
        protected DependencyObject GetTemplateChild(string childName) {
            object child;
            templateNames.TryGetValue(childName, out child);
            return child as DependencyObject;
        }

        /// <summary>Applies the default style of Themes/Generic.xaml in the control's assembly, once.</summary>
        internal void ApplyTemplate() {
            if (templateNames != null || DefaultStyleKey == null) return;
            var key = (Type)DefaultStyleKey;
            var style = (Style)XamlReader.Theme(key.Assembly)[key];
            foreach (var setter in style.Setters) GetType().GetProperty(setter.Property).SetValue(this, setter.Value);
            templateNames = new Dictionary<string, object>();
            Add(XamlReader.Instantiate(Template, this, templateNames));
            OnApplyTemplate();
        }
    }

    /// <summary>Keeps its markup, read anew for each control that it is applied to.</summary>
    public class ControlTemplate {
        internal Xml.Linq.XElement Content;
        internal Reflection.Assembly Assembly;
    }

    public class Panel : FrameworkElement { }

    public class Grid : Panel { }

    public class Border : FrameworkElement {
        public Brush Background { get; set; }
    }

    public class TextBlock : FrameworkElement {
        public string Text { get; set; }
    }

    public class Image : FrameworkElement {
        /// <summary>
        /// A plain string in this stub, unlike Silverlight, whose Image.Source is an ImageSource.
        /// </summary>
        public string Source { get; set; }
    }
}

namespace System.Windows.Data {
    public class Binding {
        internal string Path;

        public Binding(string path) {
            Path = path;
        }

        public object Source { get; set; }
    }
}

namespace System.Windows.Input {
    public class MouseEventArgs : RoutedEventArgs { }

    public class MouseButtonEventArgs : MouseEventArgs {
        public bool Handled { get; set; }
    }
}

namespace System.Windows.Media {
    public class Brush {
        public double Opacity { get; set; } = 1;
    }

    public class SolidColorBrush : Brush { }

    public class GeneralTransform {
        /// <summary>
        /// Returns the rectangle as given in this stub, unlike Silverlight, which maps it through
        /// the transform.
        /// </summary>
        public Rect TransformBounds(Rect rect) {
            return rect;
        }
    }

    public static class VisualTreeHelper {
        public static DependencyObject GetParent(DependencyObject reference) {
            return (reference as UIElement)?.parent;
        }

        /// <summary>The visible, hit-testable elements under the rectangle, topmost (later in the tree) first.</summary>
        public static IEnumerable<UIElement> FindElementsInHostCoordinates(Rect intersectingRect, UIElement subtree) {
            var found = new List<UIElement>();
            Collect(intersectingRect, (FrameworkElement)subtree, found);
            found.Reverse();
            return found;
        }

        private static void Collect(Rect r, FrameworkElement e, List<UIElement> found) {
            if (e.Visibility != Visibility.Visible || !e.IsHitTestVisible) return;
            // Each element is tested as if it sat at the origin with its own actual size, so its
            // place within its parent is ignored, unlike Silverlight, which tests in host
            // coordinates.
            if (r.X < e.ActualWidth && r.Y < e.ActualHeight && r.X + r.Width > 0 && r.Y + r.Height > 0) found.Add(e);
            foreach (FrameworkElement kid in e.kids) Collect(r, kid, found);
        }
    }
}

namespace System.Windows.Media.Animation {
    public class Storyboard : DependencyObject {
        /// <summary>The stand-in draws nothing, so there is nothing to animate.</summary>
        public void Begin() { }
    }
}

namespace System.Windows.Navigation {
    public class NavigationEventArgs : EventArgs { }

    public class NavigationFailedEventArgs : EventArgs { }

    public class NavigationService {
        internal Microsoft.Phone.Controls.PhoneApplicationFrame Frame;

        public bool Navigate(Uri source) {
            return Frame.Navigate(source);
        }

        public void GoBack() {
            Frame.GoBack();
        }
    }
}

namespace System.Windows.Threading {
    /// <summary>The one UI thread's loop; it is the SynchronizationContext, so web calls complete on it.</summary>
    public class Dispatcher : SynchronizationContext {
        internal static new Dispatcher Current;
        internal readonly List<DispatcherTimer> timers = new List<DispatcherTimer>();
        private readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

        public override void Post(SendOrPostCallback d, object state) {
            queue.Add(() => d(state));
        }

        internal void Run(Func<bool> done) {
            while (!done()) {
                foreach (var timer in timers.Where(t => t.due <= DateTime.Now).ToList()) {
                    if (timer.IsEnabled) Invoke(timer.OnTick);
                }
                double wait = timers.Count == 0 ? 50 : (timers.Min(t => t.due) - DateTime.Now).TotalMilliseconds;
                Action action;
                if (queue.TryTake(out action, (int)Math.Clamp(wait, 0, 50))) Invoke(action);
            }
        }

        /// <summary>An exception that Application.UnhandledException leaves unhandled ends the app.</summary>
        private static void Invoke(Action action) {
            try {
                action();
            } catch (Exception) {
                if (!Application.Current.HandleUnhandled()) throw;
            }
        }
    }

    public class DispatcherTimer {
        internal DateTime due;

        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get { return Dispatcher.Current.timers.Contains(this); } }
        public event EventHandler Tick;

        public void Start() {
            due = DateTime.Now + Interval;
            if (!IsEnabled) Dispatcher.Current.timers.Add(this);
        }

        public void Stop() {
            Dispatcher.Current.timers.Remove(this);
        }

        internal void OnTick() {
            due = DateTime.Now + Interval;
            Tick?.Invoke(this, EventArgs.Empty);
        }
    }
}
