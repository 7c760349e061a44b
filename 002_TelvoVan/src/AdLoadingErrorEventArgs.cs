using System;

namespace TelvoVan {
    /// <summary>
    /// Carries why the ad request failed; the ad shown stays.
    /// </summary>
    public class AdLoadingErrorEventArgs : EventArgs {
        public Exception Error { get; private set; }

        public AdLoadingErrorEventArgs(Exception error) {
            Error = error;
        }
    }
}
