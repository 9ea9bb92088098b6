using System.IO;
using System.Web;

namespace PelneLia.Services {
	public class AppResourceManager {

		/// <summary>
		/// "?v=" followed by the file's last write time, or by the app's version when the file is missing.
		/// </summary>
		public static string ToHashQueryParam(string virtualPath) {
			var fileName = HttpContext.Current.Server.MapPath(virtualPath);
			if (File.Exists(fileName))
				return "?v=" + File.GetLastWriteTimeUtc(fileName).Ticks.ToString("x");
			return "?v=" + ApplicationServices.Version;
		}
	}
}
