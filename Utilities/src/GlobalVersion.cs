/*
 * Reads a fixed current version and fetches an XML file over HTTP to learn the newest version and
 * where to get it. Both public members that go online call GetWebPage on the same address and pick
 * one element by XPath, so each call downloads the file again. DownloadLatestVersion starts
 * whatever the latestversionurl element names as a process, with the argument "-n".
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Xml;

namespace Utilities {
    /// <summary>
    /// Static class holding the current PictureFilter version. Can query online for newer nad also download the update.
    /// </summary>
    public static class GlobalVersion {
        private const string latestVersionFile = "https://downloads.example/LatestPictureFilterVersion.xml";

        /// <summary>
        /// The version file's address: PICTUREFILTER_LATEST_VERSION_FILE when it is set, else the
        /// maker's server.
        /// </summary>
        private static string LatestVersionFile {
            get {
                return Environment.GetEnvironmentVariable("PICTUREFILTER_LATEST_VERSION_FILE") ?? latestVersionFile;
            }
        }

        public static Version CurrentPictureFilterVersion { 
            get {
                return new Version(1, 1, 2);
            }
        }

        public static Version LatestPictureFilterVersion {
            get {
                var urlXML = new XmlDocument();
                urlXML.LoadXml(GetWebPage(LatestVersionFile));
                // The XPath takes the first latestversion element at any depth; its text must
                // parse as a Version, such as "1.2.0", or the constructor throws.
                return new Version(urlXML.SelectSingleNode("//latestversion").InnerText);
            }
        }

        public static void DownloadLatestVersion() {
            var urlXML = new XmlDocument();
            urlXML.LoadXml(GetWebPage(LatestVersionFile));
            var p = new Process();
            // The URL text becomes the process file name directly, with nothing checked before
            // Start.
            p.StartInfo.FileName = urlXML.SelectSingleNode("//latestversionurl").InnerText;
            p.StartInfo.Arguments = "-n";
            p.StartInfo.WindowStyle = ProcessWindowStyle.Maximized;
            p.Start();
        }

        private static string GetWebPage(string url) {
            var hwRequest = (HttpWebRequest)WebRequest.Create(new Uri(url));
            hwRequest.Method = "GET";
            hwRequest.MaximumAutomaticRedirections = 4;
            // This limit is counted in kilobytes, so headers up to 4 KB are accepted.
            hwRequest.MaximumResponseHeadersLength = 4;
            hwRequest.ContentLength = 0;

            StreamReader sr = null;
            HttpWebResponse hwResponse = null;
            string html = string.Empty;

            try {
                hwResponse = (HttpWebResponse)hwRequest.GetResponse();
                var responseStream = hwResponse.GetResponseStream();
                sr = new StreamReader(responseStream, Encoding.UTF8);
                // The whole body is decoded as UTF-8 and handed to XmlDocument.LoadXml by both
                // callers.
                html = sr.ReadToEnd();
            }
            finally {
                // A failed request or read reaches the caller; the reader and response are
                // closed either way.
                if (sr != null)
                    sr.Close();
                if (hwResponse != null)
                    hwResponse.Close();
            }
            return html;
        }
    }
}
