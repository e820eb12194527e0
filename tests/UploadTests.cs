/*
 * Drives the hosted service over HTTP the way an upload client would. HEAD requests report a
 * file's state in the x-current-position, x-file-exists and x-file-size headers. POST requests
 * carry one part of a file, with x-file-size as the full length. x-file-uploadtype chooses
 * resuming (0) or starting over (1), and when it is absent the post is a forced upload of a new
 * file. The tests share one SiteFixture, so each uses its own x-file-identity, which names its
 * folder under Uploads.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace BreakpointTransmission.Service.Tests {
    public class UploadTests : IClassFixture<SiteFixture> {
        private readonly SiteFixture m_Site;

        public UploadTests(SiteFixture site) {
            m_Site = site;
        }

        internal static string Header(HttpResponseMessage response, string name) {
            // Single throws if the header is missing or repeated, which fails the test.
            return response.Headers.GetValues(name).Single();
        }

        /// <summary>
        /// Posts count bytes of data from offset, as a resumable upload (x-file-uploadtype 0).
        /// </summary>
        internal static HttpResponseMessage PostPart(SiteFixture site, string identity, string name, byte[] data, int offset, int count) {
            // The body is only the slice, while x-file-size is the length of the whole file.
            return site.Send(HttpMethod.Post, data.Skip(offset).Take(count).ToArray(), ("x-file-name", name),
                ("x-file-identity", identity), ("x-file-size", data.Length.ToString()), ("x-file-uploadtype", "0"));
        }

        [Fact]
        public void HeadReportsWhetherTheFileExistsAndItsSize() {
            var file = new[] { ("x-file-name", "a.txt"), ("x-file-identity", "head") };
            HttpResponseMessage response = m_Site.Send(HttpMethod.Head, null, file);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            // With no file yet, exists reads -1 and both numbers read 0.
            Assert.Equal("0", Header(response, "x-current-position"));
            Assert.Equal("-1", Header(response, "x-file-exists"));
            Assert.Equal("0", Header(response, "x-file-size"));

            Directory.CreateDirectory(Path.Combine(m_Site.SitePath, "Uploads", "head"));
            // A finished file sits in the identity's folder; "hello world" is 11 bytes.
            File.WriteAllText(Path.Combine(m_Site.SitePath, "Uploads", "head", "a.txt"), "hello world");
            response = m_Site.Send(HttpMethod.Head, null, file);
            Assert.Equal("1", Header(response, "x-file-exists"));
            Assert.Equal("11", Header(response, "x-file-size"));
        }

        [Fact]
        public async Task UploadInTwoPartsResumesAtTheServersPositionAndStoresTheFile() {
            byte[] data = Enumerable.Range(0, 22).Select(i => (byte)(i * 37)).ToArray();
            HttpResponseMessage first = PostPart(m_Site, "two-parts", "b.bin", data, 0, 10);
            Assert.Equal(HttpStatusCode.OK, first.StatusCode);
            // After bytes 0 to 9, the server's position is 10.
            Assert.Equal("10", Header(first, "x-current-position"));

            HttpResponseMessage head = m_Site.Send(HttpMethod.Head, null, ("x-file-name", "b.bin"), ("x-file-identity", "two-parts"));
            Assert.Equal("10", Header(head, "x-current-position"));
            // 0 marks a file that has been started but not finished, unlike -1 for none and 1 for
            // complete.
            Assert.Equal("0", Header(head, "x-file-exists"));
            Assert.Equal("22", Header(head, "x-file-size"));

            HttpResponseMessage last = PostPart(m_Site, "two-parts", "b.bin", data, 10, 12);
            Assert.Equal("22", Header(last, "x-current-position"));
            // The last 12 bytes bring the position to 22, the full size, so the file counts as
            // complete.
            Assert.Equal("1", Header(last, "x-file-exists"));
            Assert.Equal("OK", await last.Content.ReadAsStringAsync());

            //the finished file is moved on a thread of its own
            string path = Path.Combine(m_Site.SitePath, "Uploads", "two-parts", "b.bin");
            Stopwatch watch = Stopwatch.StartNew();
            // Waits up to 10 seconds for the working files ending in .main and .breakpoint to
            // vanish; after that the asserts report any leftover.
            while ((File.Exists(path + ".main") || File.Exists(path + ".breakpoint")) && watch.Elapsed < TimeSpan.FromSeconds(10)) {
                Thread.Sleep(100);
            }
            Assert.Equal(data, File.ReadAllBytes(path));
            Assert.False(File.Exists(path + ".main"));
            Assert.False(File.Exists(path + ".breakpoint"));
        }

        [Fact]
        public void UploadType1StartsAgainFromTheFirstByte() {
            byte[] data = Enumerable.Range(0, 22).Select(i => (byte)(i * 11)).ToArray();
            PostPart(m_Site, "again", "c.bin", data, 0, 10);
            HttpResponseMessage again = m_Site.Send(HttpMethod.Post, data, ("x-file-name", "c.bin"),
                ("x-file-identity", "again"), ("x-file-size", "22"), ("x-file-uploadtype", "1"));
            Assert.Equal(HttpStatusCode.OK, again.StatusCode);
            // 22, not 32: the 10 bytes already sent were dropped and all 22 were written from
            // position 0.
            Assert.Equal("22", Header(again, "x-current-position"));
        }

        [Fact]
        public void PostIsRefusedForAnExistingFileAMissingNameOrAPathOutsideUploads() {
            Directory.CreateDirectory(Path.Combine(m_Site.SitePath, "Uploads", "rules"));
            File.WriteAllText(Path.Combine(m_Site.SitePath, "Uploads", "rules", "exists.txt"), "old");
            byte[] body = { 1, 2, 3 };

            //no x-file-uploadtype: a forced upload, which needs the file to be absent
            Assert.Equal(HttpStatusCode.Forbidden, m_Site.Send(HttpMethod.Post, body,
                ("x-file-name", "exists.txt"), ("x-file-identity", "rules"), ("x-file-size", "3")).StatusCode);
            // A refused post leaves the existing content untouched.
            Assert.Equal("old", File.ReadAllText(Path.Combine(m_Site.SitePath, "Uploads", "rules", "exists.txt")));

            // An empty name is refused.
            Assert.Equal(HttpStatusCode.Forbidden, PostPart(m_Site, "rules", "", body, 0, 3).StatusCode);
            // An escaped ../../ in the name is refused.
            Assert.Equal(HttpStatusCode.Forbidden, PostPart(m_Site, "rules", "..%2F..%2Fx", body, 0, 3).StatusCode);
            // The same escape in the identity is refused too.
            Assert.Equal(HttpStatusCode.Forbidden, PostPart(m_Site, "..%2F..%2Fx", "x", body, 0, 3).StatusCode);
            // No x.main appears in the site root, which is where ../../x under Uploads/rules would
            // reach.
            Assert.False(File.Exists(Path.Combine(m_Site.SitePath, "x.main")));
        }

        [Fact]
        public void FailingPostAnswers500AndIsWrittenToTheTextLog() {
            // Without x-file-identity the post fails and answers 500.
            HttpResponseMessage response = m_Site.Send(HttpMethod.Post, new byte[] { 1 }, ("x-file-name", "log.txt"), ("x-file-size", "1"));
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);

            // The text log lives in Log under the site, one file per day named yyyyMMdd.log.
            string log = Path.Combine(m_Site.SitePath, "Log", DateTime.Today.ToString("yyyyMMdd") + ".log");
            // FileShare.ReadWrite lets the log be read while the site may still have it open for
            // writing.
            using (StreamReader reader = new StreamReader(new FileStream(log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))) {
                Assert.Contains("System.ArgumentNullException", reader.ReadToEnd());
            }
        }
    }
}
