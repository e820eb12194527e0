/*
 * Appends timestamped entries to a daily text file in the Log folder of the application base
 * directory. The file name comes from the date at construction, so an instance keeps writing to
 * that one day's file for as long as it lives.
 */
using System;
using System.Linq;
using System.Text;
using System.IO;

namespace BreakpointTransmission.Service.Logging {
    public class TextLogger:ILog {
        System.IO.FileStream m_Stream;

        public TextLogger() {
            string fileName = CreateFileName();

            if (!System.IO.File.Exists(fileName)) {
                try {
                    // A missing Log folder makes the first create fail; the folder is created and
                    // the create retried.
                    System.IO.File.Create(fileName).Close();
                } catch (DirectoryNotFoundException) {
                    string directoryPath = Path.GetDirectoryName(fileName);
                    System.IO.Directory.CreateDirectory(directoryPath);
                    System.IO.File.Create(fileName).Close();
                }
            }

            // FileShare.ReadWrite lets the log be read, or opened by another writer, while this
            // stream holds it.
            m_Stream = new FileStream(fileName, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        }

        public void Log(string mes) {
            // Blank messages are dropped without writing anything.
            if (string.IsNullOrWhiteSpace(mes)) {
                return;
            }

            mes = string.Format("{0}{1}{2}{3}{4}",Environment.NewLine,
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                Environment.NewLine,
                mes,
                Environment.NewLine);

            byte[] data = Encoding.UTF8.GetBytes(mes);
            // Locking the shared stream keeps concurrent entries from interleaving, and each entry
            // is flushed so it reaches the file at once.
            lock (m_Stream) {
                m_Stream.Write(data, 0, data.Length);
                m_Stream.Flush();
            }
        }

        public void Log(string format, params object[] args) {
            this.Log(string.Format(format, args));
        }

        private string CreateFileName() {
            string fileName = string.Format("{0}.log",DateTime.Today.ToString("yyyyMMdd"));
            string filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log", fileName);
            return filePath;
        }

        public void Dispose() {
            if (m_Stream != null) {
                m_Stream.Dispose();
                m_Stream = null;
            }
        }
    }
}
