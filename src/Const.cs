namespace BreakpointTransmission.Service {
    public class Const {
        /// <summary>
        /// Marks a size header that is missing or not a number. AcceptFileEventArgs.FileSize throws
        /// when it holds this value.
        /// </summary>
        internal static readonly long NotSupportedFileSize = -1;
        /// <summary>
        /// 上传文件名称的请求头参数名
        /// </summary>
        public static readonly string Request_Parameter_FileName = "x-file-name";

        /// <summary>
        /// 文件大小请求头参数名称
        /// </summary>
        public static readonly string Request_Parameter_FileSize = "x-file-size";

        /// <summary>
        /// 每个文件的标记
        /// </summary>
        public static readonly string Request_Parameter_Identity = "x-file-identity";

        /// <summary>
        /// 上传类型
        /// </summary>
        public static readonly string Request_Parameter_UploadType = "x-file-uploadtype";

        /// <summary>
        /// 上传的度量值
        /// </summary>
        public static readonly string Response_Parameter_CurrentPosition = "x-current-position";

        /// <summary>
        /// 文件大小响应头参数名
        /// </summary>
        public static readonly string Response_Parameter_FileSize = "x-file-size";

        /// <summary>
        /// 文件是否存在响应头参数名
        /// -1代表未开始
        /// 0代表不存在但正在上传
        /// 1代表文件存在（强烈上传不会返回这个值）
        /// 2代表上传完毕
        /// </summary>
        public static readonly string Response_Parameter_FileExsits = "x-file-exists";
    }
}
