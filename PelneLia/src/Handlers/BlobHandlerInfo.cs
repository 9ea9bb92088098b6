using System.IO;
using System.Text;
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

        /// <summary>
        /// Writes the text of a download as UTF-8 to the blob field's stream, with its content type and file name.
        /// </summary>
        public void Write(object stream, string text, string contentType, string fileName) {
            byte[] bytes = Encoding.UTF8.GetBytes(text ?? string.Empty);
            ((Stream)stream).Write(bytes, 0, bytes.Length);
            ContentType = contentType;
            FileName = fileName;
        }
    }
}
