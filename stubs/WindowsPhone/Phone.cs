// Stand-in for the Windows Phone 7.1 runtime: the Microsoft.Phone types (frame, page, toolkit
// TimePicker, application service and bar, scheduler, device status, tasks), with plain
// behaviour (see README.md).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using WindowsPhone;

namespace Microsoft.Phone.Controls {
    [Flags]
    public enum PageOrientation { Portrait = 1, PortraitUp = 5, LandscapeLeft = 18 }

    public class PhoneApplicationPage : FrameworkElement {
        public NavigationService NavigationService { get; internal set; }
        public Shell.ApplicationBar ApplicationBar { get; set; }
        /// <summary>
        /// Always PortraitUp in this stub, unlike a phone, where the page's orientation can change
        /// with how the device is held.
        /// </summary>
        public PageOrientation Orientation { get { return PageOrientation.PortraitUp; } }
    }

    /// <summary>The phone's 480x800 screen, holding one page and the back stack.</summary>
    public class PhoneApplicationFrame : FrameworkElement {
        private readonly Stack<PhoneApplicationPage> backStack = new Stack<PhoneApplicationPage>();
        internal PhoneApplicationPage Page;

        public PhoneApplicationFrame() {
            Width = 480;
            Height = 800;
            Emulator.Frame = this;
        }

        public event EventHandler<NavigationEventArgs> Navigated;
        public event EventHandler<NavigationFailedEventArgs> NavigationFailed;

        internal bool CanGoBack { get { return backStack.Count > 0; } }

        internal bool Navigate(Uri source) {
            PhoneApplicationPage next;
            try {
                next = (PhoneApplicationPage)Activator.CreateInstance(XamlReader.ClassOf(source));
            } catch (Exception) {
                NavigationFailed?.Invoke(this, new NavigationFailedEventArgs());
                throw;
            }
            if (Page != null) {
                Page.Load(false);
                backStack.Push(Page);
            }
            Enter(next);
            return true;
        }

        internal void GoBack() {
            Page.Load(false);
            Enter(backStack.Pop());
        }

        private void Enter(PhoneApplicationPage page) {
            kids.Clear();
            Add(page);
            Page = page;
            page.NavigationService = new NavigationService { Frame = this };
            page.Load(true);
            Navigated?.Invoke(this, new NavigationEventArgs());
        }
    }

    /// <summary>The toolkit's picker: a tap reads a time such as 06:30 from the phone's input.</summary>
    public class TimePicker : Control {
        private readonly TextBlock text = new TextBlock();
        private DateTime? value;

        public TimePicker() {
            Add(text);
            Value = DateTime.Now;
            MouseLeftButtonUp += (sender, e) => {
                Emulator.Out.WriteLine("time (hh:mm):");
                Value = DateTime.Today + TimeSpan.Parse(Emulator.In.ReadLine(), CultureInfo.InvariantCulture);
            };
        }

        public DateTime? Value {
            get { return value; }
            set {
                this.value = value;
                text.Text = value?.ToShortTimeString();
            }
        }
    }
}

namespace Microsoft.Phone.Shell {
    public enum IdleDetectionMode { Enabled, Disabled }

    public class LaunchingEventArgs : EventArgs { }

    public class ActivatedEventArgs : EventArgs { }

    public class DeactivatedEventArgs : EventArgs { }

    public class ClosingEventArgs : EventArgs { }

    public class PhoneApplicationService {
        public PhoneApplicationService() {
            Current = this;
        }

        public static PhoneApplicationService Current { get; private set; }
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
        public event EventHandler<LaunchingEventArgs> Launching;
        /// <summary>
        /// Activated and Deactivated are never raised in this stub, which only launches and closes
        /// the app; on a phone they come when the app is left and resumed.
        /// </summary>
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;
        public event EventHandler<ClosingEventArgs> Closing;

        internal void Launch() {
            Launching?.Invoke(this, new LaunchingEventArgs());
        }

        internal void Close() {
            Closing?.Invoke(this, new ClosingEventArgs());
        }
    }

    public class ApplicationBar {
        public bool IsVisible { get; set; }
        public List<ApplicationBarIconButton> Buttons { get; } = new List<ApplicationBarIconButton>();
    }

    public class ApplicationBarIconButton {
        /// <summary>
        /// The icon is ignored in this stub; on a phone it is the button's image.
        /// </summary>
        public ApplicationBarIconButton(Uri iconUri) { }

        public string Text { get; set; }
        public event EventHandler Click;

        internal void OnClick() {
            Click?.Invoke(this, EventArgs.Empty);
        }
    }
}

namespace Microsoft.Phone.Scheduler {
    public enum RecurrenceInterval { None, Daily }

    public abstract class ScheduledAction {
        protected ScheduledAction(string name) {
            Name = name;
        }

        public string Name { get; private set; }
        public DateTime BeginTime { get; set; }
    }

    public abstract class ScheduledNotification : ScheduledAction {
        protected ScheduledNotification(string name) : base(name) { }

        public RecurrenceInterval RecurrenceType { get; set; }
    }

    public class Alarm : ScheduledNotification {
        public Alarm(string name) : base(name) { }

        public Uri Sound { get; set; }
    }

    /// <summary>Keeps the alarms in a file, a line each, so that they outlast the run.</summary>
    public static class ScheduledActionService {
        private const string FileName = "ScheduledActions.txt";

        public static IEnumerable<T> GetActions<T>() where T : ScheduledAction {
            return Load().OfType<T>();
        }

        public static ScheduledAction Find(string name) {
            return Load().FirstOrDefault(a => a.Name == name);
        }

        public static void Add(ScheduledAction action) {
            var actions = Load();
            if (actions.Any(a => a.Name == action.Name)) throw new InvalidOperationException("An action named " + action.Name + " is already scheduled.");
            actions.Add(action);
            Save(actions);
        }

        public static void Remove(string name) {
            var actions = Load();
            actions.RemoveAll(a => a.Name == name);
            Save(actions);
        }

        private static List<ScheduledAction> Load() {
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            if (!store.FileExists(FileName)) return new List<ScheduledAction>();
            using (var reader = new StreamReader(store.OpenFile(FileName, FileMode.Open))) {
                return reader.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => line.Split('\t'))
                    .Select(f => (ScheduledAction)new Alarm(f[0]) {
                        BeginTime = DateTime.Parse(f[1], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind),
                        RecurrenceType = Enum.Parse<RecurrenceInterval>(f[2])
                    }).ToList();
            }
        }

        private static void Save(List<ScheduledAction> actions) {
            var store = IsolatedStorageFile.GetUserStoreForApplication();
            using (var writer = new StreamWriter(store.OpenFile(FileName, FileMode.Create))) {
                foreach (ScheduledNotification a in actions) writer.Write(a.Name + "\t" + a.BeginTime.ToString("o") + "\t" + a.RecurrenceType + "\n");
            }
        }
    }
}

namespace Microsoft.Phone.Info {
    public enum PowerSource { Battery, External }

    public static class DeviceStatus {
        /// <summary>Set by the `power` command.</summary>
        public static PowerSource PowerSource { get; internal set; }
    }
}

namespace Microsoft.Phone.Tasks {
    public class WebBrowserTask {
        public string URL { get; set; }

        /// <summary>
        /// Prints the address in this stub, where a phone would open the browser;
        /// MarketplaceDetailTask.Show likewise prints the content id instead of opening the store.
        /// </summary>
        public void Show() {
            Emulator.Out.WriteLine("browser: " + URL);
        }
    }

    public class MarketplaceDetailTask {
        public string ContentIdentifier { get; set; }

        public void Show() {
            Emulator.Out.WriteLine("store: " + ContentIdentifier);
        }
    }
}
