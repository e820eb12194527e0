/*
 * Adds the buffer being written to upload event data, along with a handler delegate.
 */
using System;

namespace BreakpointTransmission.Service {
    [Serializable]
    public class WriteFileEventArgs:AcceptFileEventArgs {

        public byte[] CurrentBuffer { get; set; }
    }

    public delegate void WriteFile(object sender, WriteFileEventArgs args);
}
