/*
 * Checks an update feed for a newer release of the running assembly. LookForUpdates builds the
 * candidate feed addresses: a per-user registry value UpdateInfoUri replaces the defaults, which
 * are a feed for the UI language followed by a generic one. Each address goes to
 * LookForUpdatesFromUri in turn, and the first non-null UpdateInfo wins. A failure at one address
 * is swallowed so the next is tried; any other failure is logged and yields null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Reflection;
using System.ServiceModel.Syndication;
using System.Windows;
using log4net;
using Microsoft.Win32;
using ProjectDataExchangeConverter.Properties;

namespace ProjectDataExchangeConverter
{
    /// <summary>
    /// Describes one downloadable release from the feed: the enclosure link gives Url and Size, the
    /// related link gives ReleaseNotesUrl, the item's text content gives Content, and the version
    /// extension gives Version.
    /// </summary>
    public class UpdateInfo
    {
        public string Url { get; set; }
        public string ReleaseNotesUrl { get; set; }
        public string Content { get; set; }
        public long Size { get; set; }
        
        public Version Version { get; set; }
    }

    static class CheckForUpdates
    {
        static readonly ILog _log = LogManager.GetLogger(typeof(CheckForUpdates));

        public static UpdateInfo LookForUpdates()
        {
            try
            {
                Version installedVersion = Assembly.GetExecutingAssembly().GetName().Version;
                string lang = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;

                // Test for overridden update info URI
                List<string> uris = new List<string>();
                using (RegistryKey configKey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\LorviNor\ProjectDataExchangeConverter\4.0"))
                {
                    if (configKey != null)
                    {
                        string uri = (string)configKey.GetValue("UpdateInfoUri");
                        if (uri != null)
                            uris.Add(uri);
                    }
                }

                if (uris.Count == 0)
                {
                    string baseUri = "https://updates.example/fileadmin/updateinfo/ProjectDataExchangeConverter40/";
                    // Example: a German UI tries updateinfo-de.xml before updateinfo.xml.
                    uris.Add(baseUri + "updateinfo-" + lang.ToLowerInvariant() + ".xml");
                    uris.Add(baseUri + "updateinfo.xml");
                }

                // A null result, from a non-OK status or no newer release, also moves on to the
                // next address.
                foreach (string uri in uris)
                {
                    try
                    {
                        UpdateInfo update = LookForUpdatesFromUri(installedVersion, uri);
                        if (update != null)
                            return update;
                    }
                    catch (Exception)
                    {
                    }
                }

                return null;
            }
            catch (Exception ex)
            {
                _log.WarnFormat("LookForUpdates failed: {0}", ex.GetBaseException().Message);
                return null;
            }
        }

        /// <summary>
        /// Downloads the feed, keeps items that have both an enclosure link and a version, and
        /// returns the highest version above installedVersion, or null if there is none.
        /// </summary>
        private static UpdateInfo LookForUpdatesFromUri(Version installedVersion, string uri)
        {
            WebRequest req = WebRequest.Create(uri);
            if (req is HttpWebRequest)
            {
                HttpWebRequest httpReq = (HttpWebRequest)req;
                httpReq.Proxy = WebRequest.GetSystemWebProxy();
                httpReq.UserAgent = "ProjectDataExchangeConverter" + installedVersion.ToString();
            }
            // NoCacheNoStore makes each check download the feed again instead of reusing a cached
            // copy.
            req.CachePolicy = new HttpRequestCachePolicy(HttpRequestCacheLevel.NoCacheNoStore);
            using (WebResponse resp = req.GetResponse())
            {
                if (resp is HttpWebResponse && ((HttpWebResponse)resp).StatusCode != HttpStatusCode.OK)
                {
                    _log.InfoFormat("Update info request({0}) failed: {1}", uri, ((HttpWebResponse)resp).StatusCode);
                    return null;
                }

                _log.InfoFormat("Update info request({0}) succeeded", uri);

                SyndicationFeed feed;
                using (var xmlReader = System.Xml.XmlReader.Create(resp.GetResponseStream()))
                {
                    feed = SyndicationFeed.Load(xmlReader);
                }

                List<UpdateInfo> updates = new List<UpdateInfo>();
                foreach (SyndicationItem item in feed.Items)
                {
                    UpdateInfo update = new UpdateInfo();
                    if (item.Content is TextSyndicationContent)
                        update.Content = ((TextSyndicationContent)item.Content).Text;

                    foreach (SyndicationLink link in item.Links)
                    {
                        if (string.Equals(link.RelationshipType, "enclosure", StringComparison.Ordinal))
                        {
                            // If an item has several enclosure links, the last one sets Url and
                            // Size.
                            update.Url = link.Uri.AbsoluteUri;
                            update.Size = link.Length;
                        }
                        if (string.Equals(link.RelationshipType, "related", StringComparison.Ordinal))
                            update.ReleaseNotesUrl = link.Uri.AbsoluteUri;
                    }

                    foreach (SyndicationElementExtension ext in item.ElementExtensions)
                    {
                        if (string.Equals(ext.OuterNamespace, "http://appsyndication.org/2006/appsyn", StringComparison.Ordinal) &&
                            string.Equals(ext.OuterName, "version", StringComparison.Ordinal))
                        {
                            // A malformed version string throws out of this method, which abandons
                            // this address.
                            update.Version = new Version(ext.GetObject<string>());
                        }
                    }

                    if (update.Url != null && update.Version != null)
                        updates.Add(update);
                }

                // Example: installed 4.0.2 with items 4.0.1, 4.0.5 and 4.1 returns 4.1; with no
                // newer item the result is null.
                return (from u in updates where u.Version > installedVersion orderby u.Version descending select u).FirstOrDefault();
            }
        }
    }
}
