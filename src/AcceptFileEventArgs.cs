/*
 * Event data for one accepted upload: file name, size, input and output streams and a cancel flag.
 * Reading FileSize throws NotSupportedException while it holds the -1 marker from
 * Const.NotSupportedFileSize.
 */
using System;
using System.IO;

namespace BreakpointTransmission.Service {
    [Serializable]
    public class AcceptFileEventArgs : EventArgs{
        private long m_FileSize = 0;

        public string FileName { get; set; }

        public long FileSize {
            get {
                if (m_FileSize == Const.NotSupportedFileSize) {
                    throw new NotSupportedException();
                }
                return m_FileSize;
            }
            set {
                m_FileSize = value;
            }
        }

        public Stream InputStream { get; set; }

        public Stream WriteStream { get; set; }

        public bool Canceled { get; set; }
    }
}
