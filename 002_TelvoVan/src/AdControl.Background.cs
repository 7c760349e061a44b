namespace TelvoVan {
    public partial class AdControl {
        /// <summary>
        /// Before the template is applied there is no frame yet; OnApplyTemplate calls this again.
        /// </summary>
        private void SetBackgroundOpacity() {
            if (topLevelFrame != null && topLevelFrame.Background != null) {
                topLevelFrame.Background.Opacity = BackgroundOpacity;
            }
        }
    }
}
