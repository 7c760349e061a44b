/*
 * Shows a fixed 480 by 80 text ad on a phone page. It fetches new ads through a NetworkManager on
 * a DispatcherTimer and passes the manager's results on as public events. A request is made only
 * while IsUsable finds the control visible, full size, nearly opaque and not covered by other
 * elements on its page. On load the control reads its stored settings, reports any click saved on
 * an earlier run, binds its Visibility to a helper property that stops or restarts the timer, and
 * starts refreshing; unloading stops the timer. A tap opens the Marketplace or a web page for the
 * current ad, and on the Marketplace path the ad id is saved first so the click can be reported
 * later.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.ComponentModel;
using TelvoVan.Models;
using System.Collections.Generic;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Controls;


namespace TelvoVan {
    /// <summary>
    /// Control used to display ads
    /// </summary>
    public partial class AdControl : Control {
        /// <summary>
        /// <see cref="AppId"/> dependency property
        /// </summary>
        public static readonly DependencyProperty AppIdProperty =
            DependencyProperty.Register("AppId", typeof(string), typeof(AdControl),
            new PropertyMetadata("0", OnNetworkPropertyChanged));

        /// <summary>
        /// <see cref="Host"/> dependency property
        /// </summary>
        public static readonly DependencyProperty HostProperty =
            DependencyProperty.Register("Host", typeof(string), typeof(AdControl),
            new PropertyMetadata("s.telvovan.com", OnNetworkPropertyChanged));

        /// <summary>
        /// <see cref="Port"/> dependency property
        /// </summary>
        public static readonly DependencyProperty PortProperty =
            DependencyProperty.Register("Port", typeof(int), typeof(AdControl),
            new PropertyMetadata(80, OnNetworkPropertyChanged));

        /// <summary>
        /// <see cref="IsTest"/> dependency property
        /// </summary>
        public static readonly DependencyProperty IsTestProperty =
            DependencyProperty.Register("IsTest", typeof(bool), typeof(AdControl),
            new PropertyMetadata(false, OnNetworkPropertyChanged));

        /// <summary>
        /// <see cref="RefreshInterval"/> dependency property
        /// </summary>
        public static readonly DependencyProperty RefreshIntervalProperty =
            DependencyProperty.Register("RefreshInterval", typeof(int), typeof(AdControl),
            new PropertyMetadata(60, OnRefreshIntervalChanged));

        /// <summary>
        /// <see cref="VisibilityHelper"/> dependency property
        /// </summary>
        public static readonly DependencyProperty VisibilityHelperProperty =
            DependencyProperty.Register("VisibilityHelper", typeof(Visibility), typeof(AdControl), new PropertyMetadata(OnVisibilityHelperPropertyChanged));

        /// <summary>
        /// <see cref="BackgroundOpacity"/> dependency property
        /// </summary>
        public static readonly DependencyProperty BackgroundOpacityProperty =
            DependencyProperty.Register("BackgroundOpacity", typeof(double), typeof(AdControl),
            new PropertyMetadata(1.0, OnBackgroundOpacityPropertyChanged));

        /// <summary>
        /// The control's fixed size in pixels. The constructor and OnLoaded force it, and IsUsable
        /// refuses to request ads unless the actual or set size still matches it.
        /// </summary>
        private const double AdControlWidth = 480d;
        private const double AdControlHeight = 80d;
        /// <summary>
        /// Passed to the NetworkManager constructor.
        /// </summary>
        private const string Version = "1.2.3s";
        /// <summary>
        /// Opened in the browser when the logo is tapped.
        /// </summary>
        private const string TelvoVanUrl = "http://telvovan.com";

        /// <summary>
        /// House ad shown until the first ad arrives. It has TextAdId 0 and no MarketplaceAppId, so
        /// tapping it takes the web-page branch of HandleAdClick.
        /// </summary>
        private TextAdInfo currentAdInfo = new TextAdInfo() {
            TextAdId = 0,
            Line1 = "TelvoVan - Ad Exchange",
            Line2 = "http://TelvoVan.com",
            Line3 = "Promote your WP7 app",
            Line4 = "FREE!",
            Url = "http://TelvoVan.com"
        };

        /// <summary>
        /// Created in OnLoaded outside the designer. Callbacks that touch it check for null because
        /// it does not exist before the first Loaded.
        /// </summary>
        private DispatcherTimer timer;
        /// <summary>
        /// Loaded in OnLoaded, and both click-saving methods write back to this same instance.
        /// </summary>
        private ControlSettings settings;
        private NetworkManager networkManager;
        private Border topLevelFrame;
        private Panel mainAdPanel;
        private UIElement clickTarget;
        private TextBlock line1;
        private TextBlock line2;
        private TextBlock line3;
        private TextBlock line4;
        private UIElement telvoVanLogo;
        /// <summary>
        /// Set on press and cleared on release or MouseLeave, so only a press and release that both
        /// happen on ClickTarget count as a click.
        /// </summary>
        private bool tapped;

        /// <summary>
        /// Initializes a new instance of the <see cref="AdControl"/> class.
        /// </summary>
        public AdControl() {
            // Selects the default style for this type, which supplies the template read in
            // OnApplyTemplate.
            DefaultStyleKey = typeof(AdControl);

            networkManager = new NetworkManager(Version);
            // The handlers are attached once here, so the manager's results keep reaching the
            // control across repeated Loaded and Unloaded events.
            networkManager.AdLoaded += OnNetworkManagerAdLoaded;
            networkManager.AdLoadingError += OnNetworkManagerAdLoadingError;
            networkManager.ClickLogCompleted += OnClickLogCompleted;

            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;

            Width = AdControlWidth;
            Height = AdControlHeight;
        }

        #region events

        /// <summary>
        /// Occurs when new ad has been loaded.
        /// </summary>
        public event EventHandler<AdLoadedEventArgs> AdLoaded;

        /// <summary>
        /// Occurs when ad could not be loaded.
        /// </summary>
        public event EventHandler<AdLoadingErrorEventArgs> AdLoadingError;

        /// <summary>
        /// Occurs when user clicks ad.
        /// </summary>
        public event EventHandler<AdClickEventArgs> AdClick;

        #endregion

        #region private events

        private void OnLoaded(object sender, RoutedEventArgs e) {
            Width = AdControlWidth;
            Height = AdControlHeight;

            // Settings come from isolated storage and are read only at run time, so in the
            // designer the settings field stays null.
            if (!DesignerProperties.IsInDesignTool) {
                // loading settings
                settings = SettingsManager.GetSettings();

                // getting all telvovan vars 
                networkManager.InstallationId = settings.InstallationId.ToString("N");
                // A click saved on an earlier run is reported now; OnClickLogCompleted clears it
                // once logging finishes.
                if (settings.ClickedAdId != null) {
                    networkManager.LogPreviousClick((int)settings.ClickedAdId);
                }
            }

            // Binding the control's own Visibility to VisibilityHelper sends every visibility
            // change through OnVisibilityHelperPropertyChanged. On the first load the timer is
            // still null here, so that callback does nothing yet.
            Binding binding = new Binding("Visibility");
            binding.Source = this;
            SetBinding(VisibilityHelperProperty, binding);

            if (!DesignerProperties.IsInDesignTool) {
                timer = new DispatcherTimer();
                // RefreshInterval is at least 20 seconds here, because its change callback raises
                // smaller values and the default is 60.
                timer.Interval = TimeSpan.FromSeconds(RefreshInterval);
                timer.Tick += OnTimerTick;
                timer.Start();
            }

            // Asks for the first ad at once instead of waiting a full interval; LoadNewAd still
            // skips the request when IsUsable is false.
            LoadNewAd();
        }

        /// <summary>
        /// Only stops the timer; the network manager handlers stay attached.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e) {
            if (timer != null && timer.IsEnabled) {
                timer.Stop();
            }
        }

        private void OnAdLoaded(TextAdInfo newAd) {
            // Copying the delegate to a local means a subscriber removed between the null check
            // and the call cannot cause a null reference. The two methods below use the same
            // pattern.
            EventHandler<AdLoadedEventArgs> eh = AdLoaded;
            if (eh != null) {
                eh(this, new AdLoadedEventArgs(newAd));
            }
        }

        private void OnAdLoadingError(Exception error) {
            EventHandler<AdLoadingErrorEventArgs> eh = AdLoadingError;
            if (eh != null) {
                eh(this, new AdLoadingErrorEventArgs(error));
            }
        }

        private void OnAdClick(TextAdInfo ad) {
            EventHandler<AdClickEventArgs> eh = AdClick;
            if (eh != null) {
                eh(this, new AdClickEventArgs(ad));
            }
        }

        #endregion

        #region dependency properties

        /// <summary>
        /// Runs when AppId, IsTest, Host or Port changes, and then copies all four to the network
        /// manager at once. Default values do not trigger a change callback, so the manager gets
        /// these values from here only after one of them is set.
        /// </summary>
        private static void OnNetworkPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            AdControl control = d as AdControl;

            control.networkManager.AppId = control.AppId;
            control.networkManager.IsTest = control.IsTest;
            control.networkManager.Host = control.Host;
            control.networkManager.Port = control.Port;
        }

        /// <summary>
        /// Walks up the visual tree to the nearest PhoneApplicationPage. It returns null when the
        /// control is not inside one, which makes IsUsable false.
        /// </summary>
        private PhoneApplicationPage Page {
            get {
                var parent = VisualTreeHelper.GetParent(this);
                while (parent != null && !(parent is PhoneApplicationPage)) {
                    parent = VisualTreeHelper.GetParent(parent);
                }
                return parent as PhoneApplicationPage;
            }
        }

        /// <summary>
        /// Maps a page rectangle into portrait coordinates for hit testing. PageOrientation is a
        /// flags enum, so the bitwise test passes every portrait value through unchanged;
        /// LandscapeLeft swaps X with Y and width with height.
        /// </summary>
        private Rect TransformBoundsToPortrait(Rect bounds, PhoneApplicationPage page) {
            if ((page.Orientation & PageOrientation.Portrait) > 0) {
                return bounds;
            }

            Rect result;

            if (page.Orientation == PageOrientation.LandscapeLeft) {
                result = new Rect(bounds.Y, bounds.X, bounds.Height, bounds.Width);
            } else {
                // The remaining landscape case also mirrors the new Y. For example, X 100 and
                // width 480 give Y = 800 - 100 - 480 = 220.
                result = new Rect(bounds.Y, 800 - bounds.X - bounds.Width, bounds.Height, bounds.Width);
            }

            return result;
        }

        /// <summary>
        /// True only when the control is visible, hit-testable, 480 by 80 in actual or set size,
        /// has a combined opacity above 0.9, and sits on a page.
        /// </summary>
        private bool IsUsable {
            get {
                bool usable = false;
                var page = Page;

                if (Visibility == System.Windows.Visibility.Visible && IsHitTestVisible && (ActualHeight == AdControlHeight && ActualWidth == AdControlWidth || Height == AdControlHeight && Width == AdControlWidth) && ActualOpacity > 0.9 && page != null) {
                    usable = true;
                }

                if (usable) {
                    try {
                        GeneralTransform transform = TransformToVisual(page);
                        // The probe is the ad area inset by 10 px on the left and right and 5 px
                        // on the top and bottom, so (10, 5, 460, 70) in control coordinates. It is
                        // mapped to page coordinates and then to portrait coordinates.
                        Rect rectOnPage = TransformBoundsToPortrait(transform.TransformBounds(new Rect(10d, 5d, AdControlWidth - 20, AdControlHeight - 10)), page);
                        IEnumerable<UIElement> elements = VisualTreeHelper.FindElementsInHostCoordinates(rectOnPage, page);
                        // The loop stops at the first element that belongs to the ad panel. A
                        // visible element with nonzero opacity met before it marks the ad as
                        // covered.
                        foreach (var element in elements) {
                            if (IsElementChildOf(element, mainAdPanel)) {
                                break;
                            } else if (element.Visibility == Visibility.Visible && element.Opacity > 0) {
                                usable = false;
                                break;
                            }
                        }
                    } catch {
                        // Any failure in the transform or the hit test counts as unusable, so no
                        // ad is requested.
                        usable = false;
                    }
                }

                return usable;
            }
        }

        /// <summary>
        /// Follows the logical Parent chain starting at the element's parent, so the element itself
        /// is never matched. A non-FrameworkElement parent ends the walk with false.
        /// </summary>
        private bool IsElementChildOf(UIElement element, UIElement parent) {
            FrameworkElement checkedElement = element as FrameworkElement;
            while (checkedElement != null) {
                checkedElement = checkedElement.Parent as FrameworkElement;
                if (checkedElement == parent) {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Multiplies this control's Opacity by the Opacity of every FrameworkElement ancestor in
        /// the visual tree. For example, 1.0 × 0.95 × 0.9 = 0.855, which fails the 0.9 check in
        /// IsUsable.
        /// </summary>
        private double ActualOpacity {
            get {
                double result = this.Opacity;

                var parent = VisualTreeHelper.GetParent(this);

                while (parent != null) {
                    if (parent is FrameworkElement) {
                        result *= (parent as FrameworkElement).Opacity;
                    }
                    parent = VisualTreeHelper.GetParent(parent);
                }

                return result;
            }
        }

        #endregion


        #region public properties

        /// <summary>
        /// Gets or sets the TelvoVan application id.
        /// </summary>
        /// <value>The application id.</value>
        [CategoryAttribute("TelvoVan")]
        public string AppId {
            get { return (string)GetValue(AppIdProperty); }
            set { SetValue(AppIdProperty, value); }
        }

        /// <summary>
        /// Gets or sets the host for TelvoVan ad server.
        /// </summary>
        /// <value>The host.</value>
        public string Host {
            get { return (string)GetValue(HostProperty); }
            set { SetValue(HostProperty, value); }
        }

        /// <summary>
        /// Gets or sets the port for TelvoVan ad server.
        /// </summary>
        /// <value>The port.</value>
        public int Port {
            get { return (int)GetValue(PortProperty); }
            set { SetValue(PortProperty, value); }
        }

        /// <summary>
        /// Gets or sets a value indicating whether this <see cref="AdControl"/> is test.
        /// </summary>
        /// <value><c>true</c> if test; otherwise, <c>false</c>.</value>
        [CategoryAttribute("TelvoVan")]
        public bool IsTest {
            get { return (bool)GetValue(IsTestProperty); }
            set { SetValue(IsTestProperty, value); }
        }

        private static void OnRefreshIntervalChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            AdControl control = d as AdControl;

            int refreshInterval = (int)e.NewValue;

            // Values below 20 seconds are raised to 20. Setting the property re-enters this
            // callback with 20, which updates the timer, so this pass returns early; for example,
            // setting 5 leaves the timer ticking every 20 s.
            if (refreshInterval < 20) {
                refreshInterval = 20;
                control.RefreshInterval = refreshInterval;
                return;
            }

            //Update Timer interval
            if (control.timer != null) {
                // Before the first Loaded the timer is null; OnLoaded reads the stored value when
                // it creates the timer.
                control.timer.Interval = TimeSpan.FromSeconds(refreshInterval);
            }
        }

        /// <summary>
        /// Gets or sets the refresh interval in seconds.
        /// </summary>
        /// <value>The refresh interval.</value>
        public int RefreshInterval {
            get { return (int)GetValue(RefreshIntervalProperty); }
            set { SetValue(RefreshIntervalProperty, value); }
        }

        #endregion

        /// <summary>
        /// The template must supply MainAdPanel inside a Border, the four Line text blocks,
        /// ClickTarget, TelvoVanLogo and AdAnimation1, or this method throws.
        /// </summary>
        public override void OnApplyTemplate() {
            base.OnApplyTemplate();

            mainAdPanel = GetTemplateChild("MainAdPanel") as Panel;

            line1 = GetTemplateChild("Line1") as TextBlock;
            line2 = GetTemplateChild("Line2") as TextBlock;
            line3 = GetTemplateChild("Line3") as TextBlock;
            line4 = GetTemplateChild("Line4") as TextBlock;
            // Shows the current ad, at first the house ad, as soon as the text blocks exist.
            DisplayAd();

            clickTarget = GetTemplateChild("ClickTarget") as UIElement;
            // Press, leave and release together decide whether a tap counts; see the tapped field.
            clickTarget.MouseLeftButtonDown += OnClickTargetMouseLeftButtonDown;
            clickTarget.MouseLeave += OnClickTargetMouseLeave;
            clickTarget.MouseLeftButtonUp += OnClickTargetMouseLeftButtonUp;

            // The frame is taken from MainAdPanel's parent, so it is null unless the template
            // places MainAdPanel directly inside a Border.
            topLevelFrame = mainAdPanel.Parent as Border;
            SetBackgroundOpacity();
            
            telvoVanLogo = GetTemplateChild("TelvoVanLogo") as UIElement;
            telvoVanLogo.MouseLeftButtonDown += OnLogoMouseLeftButtonDown;

            if (!DesignerProperties.IsInDesignTool) {
                // The animation is started only at run time, not in the designer.
                Storyboard sb = (Storyboard)GetTemplateChild("AdAnimation1");
                sb.Begin();
            }
        }

        /// <summary>
        /// Fires every RefreshInterval seconds while the timer runs.
        /// </summary>
        private void OnTimerTick(object sender, EventArgs e) {
            LoadNewAd();
        }

        private void LoadNewAd() {
            // A hidden, covered, faded or off-page control makes no request, and the ad already
            // shown stays on screen.
            if (!DesignerProperties.IsInDesignTool && IsUsable) {

                networkManager.LoadNewAd();
            }
        }

        /// <summary>
        /// Checks only line1 as the sign that the template was applied; the other three text blocks
        /// are then assumed to be present.
        /// </summary>
        private void DisplayAd() {
            if (line1 != null) {
                line1.Text = currentAdInfo.Line1;
                line2.Text = currentAdInfo.Line2;
                line3.Text = currentAdInfo.Line3;
                line4.Text = currentAdInfo.Line4;
            }
        }

        /// <summary>
        /// Raises AdClick before acting. A MarketplaceAppId takes priority, and the ad id is saved
        /// before the Marketplace opens so the next OnLoaded can report the click through
        /// LogPreviousClick. Otherwise a non-empty Url leads to a web page, which is opened by ad
        /// id rather than by the URL string; an ad with neither only raises the event.
        /// </summary>
        private void HandleAdClick() {
            if (currentAdInfo != null) {
                OnAdClick(currentAdInfo);
                try {
                    if (!String.IsNullOrEmpty(currentAdInfo.MarketplaceAppId)) {
                        SaveClickedAdId();
                        networkManager.DisplayMarketplace(currentAdInfo.MarketplaceAppId);
                    } else if (!String.IsNullOrEmpty(currentAdInfo.Url)) {
                        networkManager.DisplayWebPage(currentAdInfo.TextAdId);
                    }
                } catch {
                    // should not cause any exceptions
                }
            }
        }

        private void OnClickTargetMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            tapped = true;
        }

        private void OnClickTargetMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            if (tapped) {
                tapped = false;
                HandleAdClick();
            }
        }

        /// <summary>
        /// Moving off the target cancels the pending tap.
        /// </summary>
        private void OnClickTargetMouseLeave(object sender, MouseEventArgs e) {
            tapped = false;
        }

        private void OnLogoMouseLeftButtonDown(object sender, MouseButtonEventArgs e) {
            try {
                WebBrowserTask task = new WebBrowserTask();
                task.URL = TelvoVanUrl;
                task.Show();
                // Marking the press handled stops it from bubbling further; any failure to launch
                // the browser is ignored.
                e.Handled = true;
            } catch {
                // should not cause any exceptions
            }
        }

        /// <summary>
        /// Stores the clicked ad id in the shared settings, where it stays until
        /// OnClickLogCompleted clears it. If the save fails, the id is kept only in memory.
        /// </summary>
        private void SaveClickedAdId() {
            settings.ClickedAdId = currentAdInfo.TextAdId;
            try {
                SettingsManager.SaveSettings(settings);
            } catch {
                //this should not fail, but if it does we will not handle it
            }
        }

        /// <summary>
        /// Replaces the current ad, so later taps act on it, then raises AdLoaded and shows the new
        /// ad's four lines.
        /// </summary>
        void OnNetworkManagerAdLoaded(object sender, AdLoadedEventArgs e) {
            currentAdInfo = e.NewAd;
            OnAdLoaded(currentAdInfo);
            DisplayAd();
        }

        void OnNetworkManagerAdLoadingError(object sender, AdLoadingErrorEventArgs e) {
            OnAdLoadingError(e.Error);
        }

        /// <summary>
        /// Clears the saved click once the manager reports that the earlier click was logged, so
        /// later loads do not report it again.
        /// </summary>
        void OnClickLogCompleted(object sender, EventArgs e) {
            settings.ClickedAdId = null;
            try {
                SettingsManager.SaveSettings(settings);
            } catch {
                //this should not fail, but if it does we will not handle it
            }
        }


        #region internal helper properties

        /// <summary>
        /// Helper for setting visibility of the control
        /// </summary>
        /// <value>The visibility helper.</value>
        public Visibility VisibilityHelper {
            // There is no setter; the value comes only from the Visibility binding set in
            // OnLoaded.
            get { return (Visibility)GetValue(VisibilityHelperProperty); }
        }

        /// <summary>
        /// When the control becomes visible, the timer is stopped and started again so a full
        /// interval starts over, and an ad is requested at once. When it is hidden, the timer only
        /// stops; before the first Loaded the timer is null and nothing happens.
        /// </summary>
        private static void OnVisibilityHelperPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            AdControl control = d as AdControl;
            if (control.timer != null) {
                if ((Visibility)e.NewValue == Visibility.Visible) {
                    if (control.timer.IsEnabled) {
                        control.timer.Stop();
                    }
                    control.timer.Start();
                    control.LoadNewAd();
                } else {
                    if (control.timer.IsEnabled) {
                        control.timer.Stop();
                    }
                }
            }

        }

        #endregion

        #region BackgroundOpacity property
        /// <summary>
        /// Gets or sets the background opacity.
        /// </summary>
        /// <value>The background opacity.</value>
        public double BackgroundOpacity {
            get { return (double)GetValue(BackgroundOpacityProperty); }
            set { SetValue(BackgroundOpacityProperty, value); }
        }

        /// <summary>
        /// Clamps the value to the range 0.5 to 1.0, so 0.2 is stored as 0.5. SetBackgroundOpacity
        /// is called after the stored value has been clamped.
        /// </summary>
        private static void OnBackgroundOpacityPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            AdControl control = d as AdControl;
            double value = (double)e.NewValue;
            if (value > 1.0) {
                control.SetValue(BackgroundOpacityProperty, 1.0);
            } else if (value < 0.5) {
                control.SetValue(BackgroundOpacityProperty, 0.5);
            }
            control.SetBackgroundOpacity();
        }

        #endregion
    }
}
