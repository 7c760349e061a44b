/*
 * Plain data for one text ad: an id, four display lines, and a Marketplace app id or URL. When the
 * ad is tapped, AdControl uses the app id first and the URL otherwise.
 */
namespace TelvoVan.Models {
    public class TextAdInfo {
        public int TextAdId { get; set; }
        public string Line1 { get; set; }
        public string Line2 { get; set; }
        public string Line3 { get; set; }
        public string Line4 { get; set; }
        public string MarketplaceAppId { get; set; }
        public string Url { get; set; }
    }
}
