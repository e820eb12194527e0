/*
 * Checks the extension points that a site's web.config can name in its breakpoint section.
 * PluginSiteFixture adds a plugin entry and a log provider entry, and copies this test assembly
 * into the site so both types load. RecordingPlugin and RecordingLog append each call they receive
 * to text files in the site folder. The tests read those files back to see the order and arguments
 * of the calls.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web;
using BreakpointTransmission.Service.Entry;
using BreakpointTransmission.Service.Logging;
using BreakpointTransmission.Service.Plugin;
using Xunit;

namespace BreakpointTransmission.Service.Tests {
    /// <summary>
    /// A site whose web.config lists RecordingPlugin and RecordingLog.
    /// </summary>
    public class PluginSiteFixture : SiteFixture {
        /// <summary>
        /// The second argument copies the test assembly to the site's bin, without which neither
        /// configured type could load.
        /// </summary>
        public PluginSiteFixture() : base(
            "<plugins><plugin name='recording' type='BreakpointTransmission.Service.Tests.RecordingPlugin, BreakpointTransmission.Service.Tests'/></plugins>"
            + "<logProvider type='BreakpointTransmission.Service.Tests.RecordingLog, BreakpointTransmission.Service.Tests'/>", true) {
        }
    }

    /// <summary>
    /// A plugin that writes each call it gets to plugin.txt in the site.
    /// </summary>
    public class RecordingPlugin : IBreakpointAcceptFileHandler {
        public void Init(HttpContext context, RequestParameterEntry parameter) {
            Record("Init " + parameter.FileName + " " + parameter.FileSize);
        }

        public void PreProcess(BreakpointEntry entry) {
            Record("PreProcess");
        }

        public void Process(byte[] buffer, long startPosition, int offset, int readSize) {
            Record("Process " + startPosition + " " + readSize);
        }

        /// <summary>
        /// Appends to plugin.txt in the app domain's base directory, which inside the hosted site
        /// is the site folder the test reads.
        /// </summary>
        private static void Record(string line) {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "plugin.txt"), line + "\n");
        }
    }

    /// <summary>
    /// A log provider that writes its messages to logprovider.txt in the site.
    /// </summary>
    public class RecordingLog : ILog {
        public void Log(string mes) {
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logprovider.txt"), mes + "\n");
        }

        /// <summary>
        /// Formats first, so both overloads end up in the same file.
        /// </summary>
        public void Log(string format, params object[] args) {
            Log(string.Format(format, args));
        }

        public void Dispose() {
        }
    }

    public class PluginTests : IClassFixture<PluginSiteFixture> {
        private readonly PluginSiteFixture m_Site;

        public PluginTests(PluginSiteFixture site) {
            m_Site = site;
        }

        [Fact]
        public void ConfiguredPluginSeesEachPartOfAnUpload() {
            byte[] data = Enumerable.Range(0, 12).Select(i => (byte)i).ToArray();
            // Both parts use the same identity and name, so the second part resumes the first.
            Assert.Equal(HttpStatusCode.OK, UploadTests.PostPart(m_Site, "plugin", "p.bin", data, 0, 7).StatusCode);
            Assert.Equal(HttpStatusCode.OK, UploadTests.PostPart(m_Site, "plugin", "p.bin", data, 7, 5).StatusCode);

            // Init sees the whole size, 12, on every request; each 7- and 5-byte body reaches
            // Process in one call, starting at 0 and then at 7.
            Assert.Equal(new[] { "Init p.bin 12", "PreProcess", "Process 0 7", "Init p.bin 12", "PreProcess", "Process 7 5" },
                File.ReadAllLines(Path.Combine(m_Site.SitePath, "plugin.txt")));
        }

        [Fact]
        public void ConfiguredLogProviderTakesThePlaceOfTheTextLog() {
            // With no x-file-identity header the upload fails with ArgumentNullException and
            // answers 500.
            HttpResponseMessage response = m_Site.Send(HttpMethod.Post, new byte[] { 1 }, ("x-file-name", "log.txt"), ("x-file-size", "1"));
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);

            Assert.Contains("System.ArgumentNullException", File.ReadAllText(Path.Combine(m_Site.SitePath, "logprovider.txt")));
            // The missing Log folder shows the text logger was never used.
            Assert.False(Directory.Exists(Path.Combine(m_Site.SitePath, "Log")));
        }
    }
}
