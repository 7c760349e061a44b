using System;

namespace TelvoVan.Models {
    /// <summary>
    /// What SettingsManager keeps: the installation id, and the id of a store ad whose click is not
    /// reported yet, or none.
    /// </summary>
    public class ControlSettings {
        public Guid InstallationId { get; set; }
        public int? ClickedAdId { get; set; }
    }
}
