/*
 * Runs parts of the service inside the test process, with no web server. One test writes two
 * slices of a buffer through BreakpointFileWriteStream, one synchronously and one asynchronously,
 * then checks the file and the block's position. Another builds an HttpContext from
 * UploadWorkerRequest and expects the asynchronous entry point to surface a 403. The last test
 * calls TextLogger from eight threads and counts the lines in today's log.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using BreakpointTransmission.Service.Entry;
using BreakpointTransmission.Service.Logging;
using Xunit;

namespace BreakpointTransmission.Service.Tests {
    /// <summary>
    /// A multipart POST of one byte for Uploads/async/a.txt, as the host's worker request hands it in.
    /// </summary>
    public class UploadWorkerRequest : SimpleWorkerRequest {
        /// <summary>
        /// Serves the app from "/" at the test's base directory, with an empty page and query, and
        /// discards any response output.
        /// </summary>
        public UploadWorkerRequest() : base("/", AppDomain.CurrentDomain.BaseDirectory, "", "", TextWriter.Null) {
        }

        public override string GetKnownRequestHeader(int index) {
            // Only the Content-Type header is answered; every other known header reads as absent.
            return index == HeaderContentType ? "multipart/form-data" : null;
        }

        public override string[][] GetUnknownRequestHeaders() {
            // Sends a name and an identity but no x-file-size or x-file-uploadtype, so the request
            // is a forced upload.
            return new[] { new[] { "x-file-name", "a.txt" }, new[] { "x-file-identity", "async" } };
        }

        public override byte[] GetPreloadedEntityBody() {
            return new byte[] { 1 };
        }
    }

    public class InProcessTests {
        [Fact]
        public void WriteStreamChecksTheBlockEndByByteCountAndEndsAsyncWritesFromTheCallback() {
            string path = Path.GetTempFileName();
            try {
                File.WriteAllBytes(path, new byte[4]);
                BlockEntry block = new BlockEntry() { EndPosition = 4 };
                // Offsets 3 and 5 are not zero: the two 2-byte writes fill the 4-byte block
                // exactly, while offset plus count, 5 and 7, would pass its end.
                byte[] data = { 9, 9, 9, 1, 2, 3, 4 };
                Exception error = null;
                using (ManualResetEvent done = new ManualResetEvent(false))
                using (BreakpointFileWriteStream stream = new BreakpointFileWriteStream(path, block)) {
                    stream.Write(data, 3, 2);
                    stream.BeginWrite(data, 5, 2, result => {
                        try {
                            // EndWrite runs on the callback's thread, so its exception is kept for
                            // the main thread to assert on.
                            stream.EndWrite(result);
                        } catch (Exception ex) {
                            error = ex;
                        }
                        done.Set();
                    }, null);
                    Assert.True(done.WaitOne(10000));
                }
                Assert.Null(error);
                Assert.Equal(new byte[] { 1, 2, 3, 4 }, File.ReadAllBytes(path));
                Assert.Equal(4, block.CurrentPosition);
            } finally {
                File.Delete(path);
            }
        }

        [Fact]
        public void EndProcessThrowsWhatTheAsyncUploadThrew() {
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uploads", "async");
            Directory.CreateDirectory(directory);
            // The existing final file makes the forced upload from UploadWorkerRequest be refused.
            File.WriteAllText(Path.Combine(directory, "a.txt"), "old");
            try {
                BreakpointFileManager manager = new BreakpointFileManager(new HttpContext(new UploadWorkerRequest()));
                IAsyncResult result = manager.BeginProcess(null, null);
                // The refusal surfaces from EndProcess, not BeginProcess, as an HttpException with
                // code 403.
                Assert.Equal(403, Assert.Throws<HttpException>(() => manager.EndProcess(result)).GetHttpCode());
            } finally {
                Directory.Delete(directory, true);
            }
        }

        [Fact]
        public void TextLoggerKeepsEveryMessageOfConcurrentCallers() {
            // The GUID keeps older lines in today's log from matching, and the 300-character tail
            // makes interleaved writes break a line.
            string message = Guid.NewGuid().ToString() + new string('m', 300);
            using (TextLogger logger = new TextLogger()) {
                Thread[] threads = Enumerable.Range(0, 8).Select(i => new Thread(() => {
                    for (int j = 0; j < 500; j++) {
                        logger.Log(message);
                    }
                })).ToArray();
                Array.ForEach(threads, thread => thread.Start());
                Array.ForEach(threads, thread => thread.Join());
            }
            string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", DateTime.Today.ToString("yyyyMMdd") + ".log");
            // 8 threads times 500 calls gives 4000 lines, read only after the logger has been
            // disposed.
            Assert.Equal(4000, File.ReadLines(log).Count(line => line == message));
        }
    }
}
