using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace Utilities
{
    /// <summary>
    /// A GPS track file (GPX): its tracks, their segments and their points.
    /// </summary>
    public class GPXClass
    {
        /// <summary>
        /// A track point: when it was taken and where.
        /// </summary>
        public class trkpt
        {
            public DateTime Time { get; set; }
            public double Lat { get; set; }
            public double Lon { get; set; }
        }

        /// <summary>
        /// A track segment, its points in file order.
        /// </summary>
        public class trkseg
        {
            public List<trkpt> TrackPoints { get; set; }
        }

        /// <summary>
        /// A track, made of segments.
        /// </summary>
        public class trk
        {
            public List<trkseg> Segments { get; set; }
        }

        public List<trk> Tracks { get; private set; }

        /// <summary>
        /// Parses the text of a GPX file; the elements are looked up in the file's own namespace,
        /// so both GPX 1.0 and 1.1 files are read.
        /// </summary>
        /// <param name="gpxText">The whole GPX document.</param>
        public GPXClass(string gpxText)
        {
            var gpx = XDocument.Parse(gpxText).Root;
            XNamespace ns = gpx.Name.Namespace;
            Tracks = gpx.Elements(ns + "trk").Select(track => new trk
            {
                Segments = track.Elements(ns + "trkseg").Select(segment => new trkseg
                {
                    TrackPoints = segment.Elements(ns + "trkpt").Select(point => new trkpt
                    {
                        Time = (DateTime)point.Element(ns + "time"),
                        Lat = double.Parse(point.Attribute("lat").Value, CultureInfo.InvariantCulture),
                        Lon = double.Parse(point.Attribute("lon").Value, CultureInfo.InvariantCulture)
                    }).ToList()
                }).ToList()
            }).ToList();
        }
    }
}
