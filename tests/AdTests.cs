/*
 * Tests the clock's ad control against an ad server that runs on a background thread in this
 * process. The server writes to the console, and that output is redirected into one shared log.
 * Each test instance opens MainPage with the settings file deleted, points the control at
 * localhost and the chosen port, and records each ad that AdLoaded reports. It also counts the
 * requests already in the log, so assertions measure only the new ones. Tests pump the dispatcher
 * until a condition holds, fire the refresh timer by hand, tap elements through Emulator commands,
 * and read or write the settings XML in isolated storage.
 */
using System;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using System.Xml.Serialization;
using TelvoVan;
using TelvoVan.Models;
using WindowsPhone;
using Xunit;

namespace tests {
    /// <summary>The clock's adv against the ad server stand-in, run in this process on a free port.</summary>
    public class AdTests {
        /// <summary>
        /// The port is chosen once for all tests by binding to port 0 and releasing it. The static
        /// constructor then starts the server on it.
        /// </summary>
        static readonly int port = FreePort();
        static readonly StringWriter log = new StringWriter();
        /// <summary>
        /// Console output for the whole process goes through this wrapper, because the server
        /// thread writes while tests read. Its writes lock on the wrapper itself, which is why Log
        /// locks on it too.
        /// </summary>
        static readonly TextWriter server = TextWriter.Synchronized(log);
        /// <summary>
        /// Initializers run for every test in textual order. Phone.Open must start the app before
        /// adv is looked up on Emulator.Frame.Page.
        /// </summary>
        readonly StringWriter output = Phone.Open();
        readonly AdControl adv = (AdControl)Emulator.Frame.Page.FindName("adv");
        TextAdInfo loaded;
        int requests;

        static AdTests() {
            Console.SetOut(server);
            new Thread(() => AdServer.Program.Main(new[] { port.ToString() })) { IsBackground = true }.Start();
            // Waits up to 5 seconds for the server to log "listening". If it never does, the
            // constructor returns anyway, and the tests fail later on missing requests.
            SpinWait.SpinUntil(() => Log().Contains("listening"), 5000);
        }

        public AdTests() {
            adv.Host = "localhost";
            adv.Port = port;
            adv.AdLoaded += (sender, e) => loaded = e.NewAd;
            // The log is never cleared between tests, so each test compares against this baseline
            // count.
            requests = Requests();
        }

        /// <summary>
        /// Tests also call this to get a port where nothing listens, which makes the control's
        /// requests fail.
        /// </summary>
        static int FreePort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int free = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return free;
        }

        static string Log() {
            lock (server) return log.ToString();
        }

        static int Requests() {
            // Counts the server's log lines that begin with "/ad "; Multiline lets ^ match at
            // every line start. Click reports start with "/click", so they are not counted.
            return Regex.Matches(Log(), "^/ad ", RegexOptions.Multiline).Count;
        }

        static ControlSettings Settings() {
            using (var file = IsolatedStorageFile.GetUserStoreForApplication().OpenFile("_TelvoVan/settings.xml", FileMode.Open)) {
                return (ControlSettings)new XmlSerializer(typeof(ControlSettings)).Deserialize(file);
            }
        }

        static void SaveSettings(Action<Stream> write) {
            using (var file = IsolatedStorageFile.GetUserStoreForApplication().OpenFile("_TelvoVan/settings.xml", FileMode.Create)) {
                write(file);
            }
        }

        static void SaveClick(int adId) {
            var settings = new ControlSettings { InstallationId = Guid.NewGuid(), ClickedAdId = adId };
            SaveSettings(file => new XmlSerializer(typeof(ControlSettings)).Serialize(file, settings));
        }

        /// <summary>Leaves MainPage and comes back, so that the control loads again.</summary>
        static void Reload() {
            Emulator.Command("tap about");
            Emulator.Command("back");
        }

        TextAdInfo NextAd() {
            loaded = null;
            // Pump gives up after its default 5 seconds, in which case this returns null.
            Phone.Pump(() => loaded != null);
            return loaded;
        }

        string Line(int n) {
            return ((TextBlock)adv.FindName("Line" + n)).Text;
        }

        DispatcherTimer RefreshTimer() {
            // Picks the refresh timer out of all dispatcher timers by its interval. Single throws
            // if no timer, or more than one, has that interval.
            return Dispatcher.Current.timers.Single(t => t.Interval == TimeSpan.FromSeconds(adv.RefreshInterval));
        }

        [Fact]
        public void ShownAdAsksServerAndShowsItsLines() {
            // Before any reply arrives, the first line shows the house ad.
            Assert.Equal("TelvoVan - Ad Exchange", Line(1));
            adv.Visibility = Visibility.Visible;
            var ad = NextAd();
            Assert.Equal(new[] { ad.Line1, ad.Line2, ad.Line3, ad.Line4 }, Enumerable.Range(1, 4).Select(Line));
            // Checks the query of the most recent "/ad" request exactly as the server logged it.
            Assert.Matches("^/ad appId=1001 installationId=[0-9a-f]{32} version=1.2.3s test=false$", Log().Split('\n').Last(l => l.StartsWith("/ad")).Trim());
        }

        [Fact]
        public void FailedRequestRaisesAdLoadingErrorAndKeepsTheHouseAd() {
            Exception error = null;
            adv.AdLoadingError += (sender, e) => error = e.Error;
            // Nothing listens on this port, so the request fails.
            adv.Port = FreePort();
            adv.Visibility = Visibility.Visible;
            Phone.Pump(() => error != null);
            Assert.IsType<WebException>(error);
            Assert.Equal("TelvoVan - Ad Exchange", Line(1));
        }

        [Fact]
        public void RefreshRunsOnlyWhileShown() {
            adv.RefreshInterval = 20;
            adv.Visibility = Visibility.Visible;
            NextAd();
            var timer = RefreshTimer();
            timer.OnTick();
            Assert.NotNull(NextAd());
            adv.Visibility = Visibility.Collapsed;
            Assert.False(timer.IsEnabled);
            adv.Visibility = Visibility.Visible;
            Assert.True(timer.IsEnabled);
            Assert.NotNull(NextAd());
            Emulator.Command("tap about");
            Assert.False(timer.IsEnabled);
            Assert.Equal(requests + 3, Requests());
        }

        [Fact]
        public void NoRequestWhileHiddenCoveredFadedOrResized() {
            adv.Visibility = Visibility.Visible;
            NextAd();
            var timer = RefreshTimer();
            var page = (Grid)adv.Parent;
            var cover = new Grid();
            page.Add(cover);
            timer.OnTick();
            cover.Visibility = Visibility.Collapsed;
            page.Opacity = 0.5;
            timer.OnTick();
            page.Opacity = 1;
            adv.Width = 400;
            timer.OnTick();
            adv.Width = 480;
            adv.Visibility = Visibility.Collapsed;
            timer.OnTick();
            adv.Visibility = Visibility.Visible;
            NextAd();
            Assert.Equal(requests + 2, Requests());
        }

        /// <summary>
        /// A value of 5 is raised to 20, and the timer follows.
        /// </summary>
        [Fact]
        public void RefreshIntervalIsAtLeastTwentySeconds() {
            adv.RefreshInterval = 5;
            Assert.Equal(20, adv.RefreshInterval);
            Assert.Equal(TimeSpan.FromSeconds(20), RefreshTimer().Interval);
        }

        [Fact]
        public void TapOpensStoreOrClickPageAndLogoOpensExchange() {
            int clicks = 0;
            adv.AdClick += (sender, e) => clicks++;
            adv.Visibility = Visibility.Visible;
            var first = NextAd();
            Emulator.Command("tap ClickTarget");
            RefreshTimer().OnTick();
            var ads = new[] { first, NextAd() };
            Emulator.Command("tap ClickTarget");
            var store = ads.Single(a => a.MarketplaceAppId != null);
            var web = ads.Single(a => a.Url != null);
            Assert.Contains("store: " + store.MarketplaceAppId + "\n", output.ToString());
            Assert.Equal(store.TextAdId, Settings().ClickedAdId);
            Assert.Contains($"browser: http://localhost:{port}/click?adId={web.TextAdId}&appId=1001&installationId=", output.ToString());
            Emulator.Command("tap TelvoVanLogo");
            Assert.EndsWith("browser: http://telvovan.com\n", output.ToString());
            Assert.Equal(2, clicks);
        }

        [Fact]
        public void SavedClickIsReportedOnNextLoadThenCleared() {
            SaveClick(11);
            Reload();
            // The pending click, id 11, is reported as "/click" on the next load and then cleared
            // from the settings.
            Phone.Pump(() => Settings().ClickedAdId == null);
            Assert.Contains("/click adId=11 appId=1001 installationId=", Log());
            Assert.Null(Settings().ClickedAdId);
        }

        [Fact]
        public void FailedClickReportKeepsTheSavedClick() {
            adv.Port = FreePort();
            SaveClick(11);
            Reload();
            // Runs the dispatcher for a full second, giving the failing report time to finish.
            Phone.Pump(() => false, 1);
            Assert.Equal(11, Settings().ClickedAdId);
        }

        [Fact]
        public void InstallationIdIsKeptAndCorruptSettingsReplaced() {
            var id = Settings().InstallationId;
            Reload();
            Assert.Equal(id, Settings().InstallationId);
            // A single 'x' byte is not valid XML, so the control must replace the file with new
            // settings.
            SaveSettings(file => file.WriteByte((byte)'x'));
            Reload();
            Assert.NotEqual(id, Settings().InstallationId);
            Assert.Null(Settings().ClickedAdId);
        }

        [Fact]
        public void BackgroundOpacityIsHeldBetweenHalfAndOne() {
            var background = ((Border)((FrameworkElement)adv.FindName("MainAdPanel")).Parent).Background;
            // Values are held within [0.5, 1]: 1.5 becomes 1.0 and 0.2 becomes 0.5, both on the
            // property and on the border's brush.
            adv.BackgroundOpacity = 0.7;
            Assert.Equal(0.7, background.Opacity);
            adv.BackgroundOpacity = 1.5;
            Assert.Equal(1.0, background.Opacity);
            adv.BackgroundOpacity = 0.2;
            Assert.Equal(0.5, adv.BackgroundOpacity);
            Assert.Equal(0.5, background.Opacity);
        }
    }
}
