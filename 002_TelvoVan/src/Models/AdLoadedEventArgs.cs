/*
 * Carries a newly loaded text ad as event data, which handlers can read but not replace.
 */
using System;
namespace TelvoVan.Models
{
    public class AdLoadedEventArgs : EventArgs
    {
        public TextAdInfo NewAd { get; private set; }

        public AdLoadedEventArgs(TextAdInfo newAd)
        {
            NewAd = newAd;
        }
    }
}
