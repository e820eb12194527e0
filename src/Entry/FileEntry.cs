/*
 * File part of the breakpoint record: the final path, the working .main path and the declared
 * total size, stored as XML attributes.
 */
using System;
using System.Xml.Serialization;

namespace BreakpointTransmission.Service.Entry {
    [Serializable]
    [XmlRoot("file")]
    public class FileEntry {
        [XmlAttribute("fileName")]
        public string FileName { get; set; }

        [XmlAttribute("mainFileName")]
        public string MainFileName { get; set; }

        [XmlAttribute("fileSize")]
        public long FileSize { get; set; }
    }
}
