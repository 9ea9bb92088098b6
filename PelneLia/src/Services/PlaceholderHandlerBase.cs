/*
 * Answers a request whose path ends in {width}x{height}, optionally with .png, with a PNG of that
 * size drawn from a new Bitmap; any other path gets HTTP 400.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using System.Web;

namespace PelneLia.Services {
	/// <summary>
	/// Answers a blank (transparent) PNG image of the size the request names: /placeholder/{width}x{height}[.png].
	/// </summary>
	public class PlaceholderHandlerBase : IHttpHandler {

		static Regex _sizeRegex = new Regex(@"(\d+)x(\d+)(\.png)?$", RegexOptions.IgnoreCase);

		public bool IsReusable {
			get {
				return true;
			}
		}

		public void ProcessRequest(HttpContext context) {
			var m = _sizeRegex.Match(context.Request.Path);
			if (!m.Success)
				throw new HttpException(400, "Bad Request");
			// For /placeholder/320x240.png the groups give 320 and 240; digits beyond the Int32
			// range make int.Parse throw OverflowException.
			int width = int.Parse(m.Groups[1].Value);
			int height = int.Parse(m.Groups[2].Value);
			using (var image = new Bitmap(width, height))
			using (var output = new MemoryStream()) {
				image.Save(output, ImageFormat.Png);
				context.Response.ContentType = "image/png";
				output.WriteTo(context.Response.OutputStream);
			}
		}
	}
}
