/*
 * Adds the buffer that was read and its byte count to upload event data, along with a handler
 * delegate.
 */
using System;

namespace BreakpointTransmission.Service {
    [Serializable]
    public class ReadFileEventArgs:AcceptFileEventArgs {
        public byte[] CurrentBuffer { get; set; }

        public int ReadSize { get; set; }
    }

    public delegate void ReadFile(object sender, ReadFileEventArgs args);
}
