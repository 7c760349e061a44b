/*
 * Event data for a newly loaded ad, passed from NetworkManager through AdControl to its AdLoaded
 * subscribers.
 */
using System;
using TelvoVan.Models;

namespace TelvoVan {
    public class AdLoadedEventArgs : EventArgs {
        public TextAdInfo NewAd { get; private set; }

        public AdLoadedEventArgs(TextAdInfo newAd) {
            NewAd = newAd;
        }
    }
}
