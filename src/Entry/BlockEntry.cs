/*
 * Progress of one upload, stored as XML attributes: the byte range from StartPosition to
 * EndPosition, and CurrentPosition, the next byte to write, which equals EndPosition once the
 * upload is complete.
 */
using System;
using System.Xml.Serialization;

namespace BreakpointTransmission.Service.Entry {
    [Serializable]
    [XmlRoot("block")]
    public class BlockEntry {
        [XmlAttribute("id")]
        public string Id { get; set; }

        [XmlAttribute("startPosition")]
        public long StartPosition { get; set; }

        [XmlAttribute("endPosition")]
        public long EndPosition { get; set; }

        [XmlAttribute("currentPosition")]
        public long CurrentPosition { get; set; }
    }
}
