/*
 * Event data holding raw image bytes, which can be set only through the constructor.
 */
using System;

namespace TelvoVan.Models {
    public class ImageLoadedEventArgs : EventArgs {
        public byte[] ImageData { get; private set; }

        public ImageLoadedEventArgs(byte[] imageData) {
            ImageData = imageData;
        }
    }
}
