/*
 * Event data carrying the clicked ad, which is set only when the object is constructed.
 */
using System;
using TelvoVan.Models;

namespace TelvoVan {
    public class AdClickEventArgs : EventArgs {
        public TextAdInfo Ad { get; private set; }

        public AdClickEventArgs(TextAdInfo ad) {
            Ad = ad;
        }
    }
}
