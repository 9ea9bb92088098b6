using System.Web;

namespace PelneLia.Handlers {
    /// <summary>
    /// What a download rule tells about the blob it writes; one per request.
    /// </summary>
    public class BlobHandlerInfo {

        public static BlobHandlerInfo Current {
            get {
                BlobHandlerInfo info = (BlobHandlerInfo)HttpContext.Current.Items["BlobHandlerInfo_Current"];
                if (info == null) {
                    info = new BlobHandlerInfo();
                    HttpContext.Current.Items["BlobHandlerInfo_Current"] = info;
                }
                return info;
            }
        }

        public string ContentType { get; set; }

        public string FileName { get; set; }
    }
}
