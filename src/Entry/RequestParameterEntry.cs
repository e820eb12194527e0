/*
 * Reads the upload's parameters from custom request headers named in Const: the name and identity
 * are URL-decoded, and the size and upload type are parsed as numbers.
 */
using System;
using System.Web;

namespace BreakpointTransmission.Service.Entry {
    [Serializable]
    public class RequestParameterEntry {
        public RequestParameterEntry(HttpContext context) {
            if(context==null){
                throw new ArgumentNullException("context");
            }

            HttpRequest request = context.Request;

            // A missing header decodes to null.
            FileName = HttpUtility.UrlDecode(request.Headers[Const.Request_Parameter_FileName]);

            long fileSize = 0;
            // A missing or non-numeric size becomes the -1 marker, so "abc" gives -1 rather than
            // 0.
            if(long.TryParse(request.Headers[Const.Request_Parameter_FileSize],out fileSize)){
                FileSize = fileSize;
            }else{
                FileSize = Const.NotSupportedFileSize;
            }
            
            Identity = HttpUtility.UrlDecode(request.Headers[Const.Request_Parameter_Identity]);

            int uploadType = 0;
            // A missing or non-numeric type falls back to 2, the mode that refuses to overwrite an
            // existing final file.
            if(int.TryParse(request.Headers[Const.Request_Parameter_UploadType],out uploadType)){
                UploadType = uploadType;
            }else{
                UploadType = 2;
            }
        }

        /// <summary>
        /// 文件名称
        /// </summary>
        public string FileName { get;private set; }

        /// <summary>
        /// 文件大小
        /// </summary>
        public long FileSize { get;private set; }

        /// <summary>
        /// 上传文件标记
        /// </summary>
        public string Identity { get;private set; }

        /// <summary>
        /// 上传类型
        /// </summary>
        public int UploadType { get;private set; }
    }
}
