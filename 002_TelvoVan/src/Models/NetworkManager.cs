using System;
using System.IO;
using System.Net;
using System.Xml.Serialization;
using Microsoft.Phone.Tasks;

namespace TelvoVan.Models {
    /// <summary>
    /// Speaks to the ad server: asks for ads, reports clicks and opens what an ad leads to.
    /// WebClient completes on the thread that started the request, so the events are raised on
    /// the dispatcher thread.
    /// </summary>
    internal class NetworkManager {
        private readonly string version;

        public NetworkManager(string version) {
            this.version = version;
        }

        public event EventHandler<TelvoVan.AdLoadedEventArgs> AdLoaded;
        public event EventHandler<AdLoadingErrorEventArgs> AdLoadingError;
        public event EventHandler ClickLogCompleted;

        public string AppId { get; set; }
        public bool IsTest { get; set; }
        public string Host { get; set; }
        public int Port { get; set; }
        public string InstallationId { get; set; }

        public void LoadNewAd() {
            WebClient client = new WebClient();
            client.DownloadStringCompleted += OnAdDownloaded;
            client.DownloadStringAsync(ServerUri(String.Format("ad?appId={0}&installationId={1}&version={2}&test={3}",
                Uri.EscapeDataString(AppId), InstallationId, Uri.EscapeDataString(version), IsTest ? "true" : "false")));
        }

        /// <summary>
        /// ClickLogCompleted follows only when the server took the click, so a failed report keeps
        /// the saved id for the next load.
        /// </summary>
        public void LogPreviousClick(int adId) {
            WebClient client = new WebClient();
            client.DownloadStringCompleted += OnClickLogged;
            client.DownloadStringAsync(ClickUri(adId));
        }

        public void DisplayWebPage(int adId) {
            WebBrowserTask task = new WebBrowserTask();
            task.URL = ClickUri(adId).ToString();
            task.Show();
        }

        public void DisplayMarketplace(string marketplaceAppId) {
            MarketplaceDetailTask task = new MarketplaceDetailTask();
            task.ContentIdentifier = marketplaceAppId;
            task.Show();
        }

        private Uri ServerUri(string pathAndQuery) {
            return new Uri(String.Format("http://{0}:{1}/{2}", Host, Port, pathAndQuery));
        }

        private Uri ClickUri(int adId) {
            return ServerUri(String.Format("click?adId={0}&appId={1}&installationId={2}", adId, Uri.EscapeDataString(AppId), InstallationId));
        }

        private void OnAdDownloaded(object sender, DownloadStringCompletedEventArgs e) {
            TextAdInfo ad;
            try {
                // Result throws when the request failed, so a failed request and a bad answer both end here.
                ad = (TextAdInfo)new XmlSerializer(typeof(TextAdInfo)).Deserialize(new StringReader(e.Result));
            } catch (Exception error) {
                EventHandler<AdLoadingErrorEventArgs> errorHandler = AdLoadingError;
                if (errorHandler != null) {
                    errorHandler(this, new AdLoadingErrorEventArgs(e.Error ?? error));
                }
                return;
            }
            EventHandler<TelvoVan.AdLoadedEventArgs> eh = AdLoaded;
            if (eh != null) {
                eh(this, new TelvoVan.AdLoadedEventArgs(ad));
            }
        }

        private void OnClickLogged(object sender, DownloadStringCompletedEventArgs e) {
            EventHandler eh = ClickLogCompleted;
            if (e.Error == null && eh != null) {
                eh(this, EventArgs.Empty);
            }
        }
    }
}
