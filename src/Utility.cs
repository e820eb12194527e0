/*
 * XML serialization helpers used for the breakpoint record and for deep copies, plus content-type
 * checks and file preallocation.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using System.IO;
using System.Web;

namespace BreakpointTransmission.Service {
    public static class Utility {
        public static string SerializeXml<T>(T obj) {
            string result = string.Empty;

            XmlSerializer xSer = new XmlSerializer(typeof(T));
            XmlSerializerNamespaces xns = new XmlSerializerNamespaces();
            // Mapping the empty prefix to the empty namespace keeps xmlns attributes out of the
            // output.
            xns.Add("", "");
            using (var stream = new MemoryStream(1024 * 64)) {
                xSer.Serialize(stream, obj, xns);
                // GetBuffer returns the whole backing array, at least 64 KB, not just the bytes
                // written, so the decoded text ends in zero characters that the next step strips.
                byte[] data = stream.GetBuffer();
                result = Encoding.UTF8.GetString(data);
                result = result.Replace("\0", "");
            }

            return result;
        }

        public static T DeserializeXml<T>(string xml) {
            // Blank input gives the default value, null for reference types, instead of an XML
            // error.
            if (string.IsNullOrWhiteSpace(xml)) {
                return default(T);
            }

            byte[] data = Encoding.UTF8.GetBytes(xml);
            XmlSerializer xSer = new XmlSerializer(typeof(T));
            object result = default(T);
            using (var stream = new MemoryStream(data)) {
                result = xSer.Deserialize(stream);
            }

            return (T)result;
        }

        public static T Clone<T>(T obj) where T : ICloneable {
            if (obj == null) {
                return obj;
            }

            return (T)obj.Clone();
        }

        /// <summary>
        /// Copies by an XML round-trip, so only what XmlSerializer writes, the public read-write
        /// members, carries over to the copy.
        /// </summary>
        public static T DeepClone<T>(T obj) {
            if (obj == null) {
                return obj;
            }
            string content = Utility.SerializeXml<T>(obj);
            return Utility.DeserializeXml<T>(content);
        }

        public static bool IsUploadData(HttpRequest request) {
            if (request == null) {
                return false;
            }

            return IsUploadData(request.ContentType);
        }

        public static bool IsUploadData(string contentType) {
            if (string.IsNullOrWhiteSpace(contentType)) {
                return false;
            }

            // A case-insensitive substring match, so a value like multipart/form-data;
            // boundary=... also counts.
            return contentType.ToLower().IndexOf("multipart/form-data") > -1;
        }


        /// <summary>
        /// Creates or truncates the file and sets its length to fileSize.
        /// </summary>
        public static void CreateEmptyFile(string filePath,long fileSize) {
            using (FileStream stream = new FileStream(filePath, FileMode.Create, FileAccess.Write)) {
                stream.SetLength(fileSize);
            }
        }
    }
}
