// Stand-in for the ad exchange's server: serves the ads of ads.xml in turn, logs clicks and
// prints each request with its values.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Xml.Serialization;
using TelvoVan.Models;

namespace AdServer {
    public static class Program {
        public static void Main(string[] args) {
            List<TextAdInfo> ads;
            using (var file = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "ads.xml"))) {
                ads = (List<TextAdInfo>)new XmlSerializer(typeof(List<TextAdInfo>)).Deserialize(file);
            }
            // Any host name, so that requests coming through the proxy setting are answered too.
            var listener = new HttpListener();
            listener.Prefixes.Add("http://*:" + args[0] + "/");
            listener.Start();
            Console.WriteLine("ad server listening on port " + args[0]);
            for (int next = 0; ; ) {
                var context = listener.GetContext();
                var query = context.Request.QueryString;
                var path = context.Request.Url.AbsolutePath;
                Console.WriteLine(path + " " + string.Join(" ", query.AllKeys.Select(k => k + "=" + query[k])));
                var response = context.Response;
                if (path == "/ad") {
                    new XmlSerializer(typeof(TextAdInfo)).Serialize(response.OutputStream, ads[next++ % ads.Count]);
                } else if (path == "/click") {
                    var ad = ads.Find(a => a.TextAdId.ToString() == query["adId"]);
                    if (ad != null && !string.IsNullOrEmpty(ad.Url)) response.Redirect(ad.Url);
                } else {
                    response.StatusCode = 404;
                }
                response.Close();
            }
        }
    }
}
