/*
 * Root of the saved breakpoint XML, pairing file paths and size with block progress.
 */
using System;
using System.Xml.Serialization;

namespace BreakpointTransmission.Service.Entry {
    [Serializable]
    [XmlRoot("breakpoint")]
    public class BreakpointEntry {
        [XmlElement("file")]
        public FileEntry File { get; set; }

        [XmlElement("block")]
        public BlockEntry Block { get; set; }
    }
}
