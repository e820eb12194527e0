/*
 * Starts a real hosted copy of the service for the integration tests. The constructor finds the
 * repository root by walking up to host/start.sh. It then builds a fresh site folder from
 * site/web.config plus the service assembly, launches the host script on two free ports, and polls
 * until the front server answers with anything other than 502. Send is how the tests reach the
 * site, and Dispose stops the host and removes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace BreakpointTransmission.Service.Tests {
    /// <summary>
    /// Lays out site/ in a temp folder, serves it with host/start.sh (fastcgi-mono-server4 behind nginx) and stops it after.
    /// </summary>
    public class SiteFixture : IDisposable {
        private readonly Process m_Host;
        private readonly StringBuilder m_HostOutput = new StringBuilder();
        private readonly HttpClient m_Client = new HttpClient();
        private readonly string m_Url;

        public SiteFixture() : this(null, false) { }

        /// <param name="breakpointSection">XML put inside the breakpoint section of the site's web.config</param>
        /// <param name="withTestAssembly">copy this assembly to the site's bin/ so that its plugin classes load</param>
        protected SiteFixture(string breakpointSection, bool withTestAssembly) {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Each step drops one trailing path segment, starting from the folder of the test
            // binaries.
            while (!File.Exists(Path.Combine(root, "host", "start.sh"))) {
                root = Path.GetDirectoryName(root.TrimEnd(Path.DirectorySeparatorChar));
            }

            // Each fixture gets a fresh folder, so uploads and logs from one test class never see
            // another's.
            SitePath = Path.Combine(Path.GetTempPath(), "breakpoint-site-" + Guid.NewGuid().ToString("N"));
            string bin = Path.Combine(SitePath, "bin");
            Directory.CreateDirectory(bin);
            XDocument config = XDocument.Load(Path.Combine(root, "site", "web.config"));
            if (breakpointSection != null) {
                // Wrapping in <x> lets a fragment of several sibling elements parse; its children
                // are appended to the breakpoint element.
                config.Root.Element("breakpoint").Add(XElement.Parse("<x>" + breakpointSection + "</x>").Elements());
            }
            config.Save(Path.Combine(SitePath, "web.config"));
            CopyAssembly(typeof(AcceptFileModule).Assembly.Location, bin);
            if (withTestAssembly) {
                CopyAssembly(GetType().Assembly.Location, bin);
            }

            // One port is for the public HTTP server, and a second, on the next call, is for the
            // FastCGI link behind it.
            int port = FreePort();
            m_Url = "http://127.0.0.1:" + port + "/";
            ProcessStartInfo start = new ProcessStartInfo("bash", "\"" + Path.Combine(root, "host", "start.sh") + "\" \"" + SitePath + "\"") {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.EnvironmentVariables["PORT"] = port.ToString();
            start.EnvironmentVariables["FCGI_PORT"] = FreePort().ToString();
            m_Host = Process.Start(start);
            // Keeps the host's stdout and stderr for the startup error message; the lock is needed
            // because both streams report on their own threads.
            DataReceivedEventHandler collect = (s, e) => { lock (m_HostOutput) { m_HostOutput.AppendLine(e.Data); } };
            m_Host.OutputDataReceived += collect;
            m_Host.ErrorDataReceived += collect;
            m_Host.BeginOutputReadLine();
            m_Host.BeginErrorReadLine();

            Stopwatch watch = Stopwatch.StartNew();
            while (true) {
                try {
                    // A 502 means the front server is up but the application behind it is not yet;
                    // a refused connection throws HttpRequestException and is retried as well.
                    if (Send(HttpMethod.Head, null).StatusCode != HttpStatusCode.BadGateway) {
                        break;
                    }
                } catch (HttpRequestException) {
                }
                // Gives up if the script exits or 90 seconds pass, freeing what was made and
                // showing the host's output.
                if (m_Host.HasExited || watch.Elapsed > TimeSpan.FromSeconds(90)) {
                    Dispose();
                    throw new InvalidOperationException("the site did not start:\n" + m_HostOutput);
                }
                Thread.Sleep(250);
            }
        }

        public string SitePath { get; }

        /// <summary>
        /// Sends a request to the site; a body goes as multipart/form-data, as an upload client sends it.
        /// </summary>
        public HttpResponseMessage Send(HttpMethod method, byte[] body, params (string Name, string Value)[] headers) {
            HttpRequestMessage request = new HttpRequestMessage(method, m_Url);
            foreach (var header in headers) {
                // Headers are added without validation, so custom x- headers go through as given.
                request.Headers.TryAddWithoutValidation(header.Name, header.Value);
            }
            if (body != null) {
                request.Content = new ByteArrayContent(body);
                // The type is set without validation and sent bare, with no boundary parameter.
                request.Content.Headers.TryAddWithoutValidation("Content-Type", "multipart/form-data");
            }
            // Blocks until the response arrives, so callers stay synchronous.
            return m_Client.SendAsync(request).GetAwaiter().GetResult();
        }

        public void Dispose() {
            if (!m_Host.HasExited) {
                // Sends SIGTERM through the kill command, then waits up to 15 seconds for the
                // script to end.
                Process.Start("kill", "-TERM " + m_Host.Id).WaitForExit();
                m_Host.WaitForExit(15000);
            }
            m_Client.Dispose();
            // Removes the whole site folder, including uploads and logs.
            Directory.Delete(SitePath, true);
        }

        private static void CopyAssembly(string path, string bin) {
            File.Copy(path, Path.Combine(bin, Path.GetFileName(path)));
        }

        private static int FreePort() {
            // Binding to port 0 lets the system choose a free port, which is read and released for
            // the host to take.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
