/*
 * Tests GPX track parsing, the latest-version lookup and MD5 hashing. The version test serves one
 * XML reply from a local HttpListener on a free port. It points the lookup there through an
 * environment variable and resets that variable afterwards.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Utilities;
using Xunit;

namespace PictureFilter.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void GpsTrackGivesTracksSegmentsAndTimedPoints()
        {
            var gpx = new GPXClass(
                "<gpx xmlns='http://www.topografix.com/GPX/1/1'><trk>" +
                "<trkseg><trkpt lat='47.5' lon='8.25'><time>2020-05-01T10:00:00Z</time></trkpt>" +
                "<trkpt lat='47.6' lon='8.5'><time>2020-05-01T10:00:30Z</time></trkpt></trkseg>" +
                "<trkseg><trkpt lat='-33.9' lon='-151.2'><time>2020-05-01T11:00:00Z</time></trkpt></trkseg>" +
                "</trk></gpx>");

            // Two trkseg elements inside one trk must give one track with two segments, keeping
            // point order and count.
            var track = Assert.Single(gpx.Tracks);
            Assert.Equal(2, track.Segments.Count);
            Assert.Equal(2, track.Segments[0].TrackPoints.Count);
            var last = Assert.Single(track.Segments[1].TrackPoints);
            // The Z timestamp is converted to UTC before comparing, so the machine's time zone
            // does not change the result.
            Assert.Equal(new DateTime(2020, 5, 1, 11, 0, 0), last.Time.ToUniversalTime());
            // Negative coordinates check that signs survive parsing.
            Assert.Equal(-33.9, last.Lat);
            Assert.Equal(-151.2, last.Lon);
        }

        [Fact]
        public void LatestVersionComesFromTheServedFileAndFailsWithoutServer()
        {
            int port = FreePort();
            string address = "http://127.0.0.1:" + port + "/";
            // The lookup reads this variable, so it fetches from the local listener instead of its
            // default address.
            Environment.SetEnvironmentVariable("PICTUREFILTER_LATEST_VERSION_FILE", address + "LatestPictureFilterVersion.xml");
            try
            {
                using (var server = new HttpListener())
                {
                    server.Prefixes.Add(address);
                    server.Start();
                    // The handler answers exactly one request. GetContext blocks until the
                    // property below fetches the file.
                    Task.Run(() =>
                    {
                        var context = server.GetContext();
                        byte[] body = Encoding.UTF8.GetBytes("<picturefilter><latestversion>9.8.7</latestversion></picturefilter>");
                        context.Response.OutputStream.Write(body, 0, body.Length);
                        context.Response.Close();
                    });

                    // The served text 9.8.7 must parse into major 9, minor 8 and build 7.
                    Assert.Equal(new Version(9, 8, 7), GlobalVersion.LatestPictureFilterVersion);
                }

                // The using block has disposed the listener by now, so nothing answers on the port
                // and the lookup must throw.
                Assert.ThrowsAny<Exception>(() => GlobalVersion.LatestPictureFilterVersion);
            }
            finally
            {
                // Cleared in finally so that later tests see no override, even when an assertion
                // fails.
                Environment.SetEnvironmentVariable("PICTUREFILTER_LATEST_VERSION_FILE", null);
            }
        }

        [Fact]
        public void EqualObjectsGiveEqualHashes()
        {
            // Arrays with equal contents must give equal codes, so the hash depends on the values,
            // not on the instance.
            Assert.Equal(MD5Calculator.ComputeMd5Code(new[] { 1, 2, 3 }), MD5Calculator.ComputeMd5Code(new[] { 1, 2, 3 }));
            Assert.NotEqual(MD5Calculator.ComputeMd5Code(new[] { 1, 2, 3 }), MD5Calculator.ComputeMd5Code(new[] { 1, 2, 4 }));
            // MD5 yields 16 bytes, which as hexadecimal text makes 32 characters.
            Assert.Equal(32, MD5Calculator.ComputeMd5Code("picture").Length);
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system pick an unused port. It is read back and then
            // released for HttpListener to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
