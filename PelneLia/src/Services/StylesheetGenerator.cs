/*
 * Builds theme stylesheets from a CSS template in ~/css/daf plus theme and accent JSON files.
 * Compile parses the requested file name into a theme and an optional accent, then builds a
 * generator for them. ToString rewrites the icon font file names, substitutes annotated values,
 * optionally minifies, and rewrites url() references. Results for /appservices/ requests are
 * cached by raw URL and dropped when the template, theme JSON, accent JSON or touch-settings.json
 * changes.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Compilation;
using System.Web.Caching;
using Newtonsoft.Json.Linq;

using PelneLia.Data;

namespace PelneLia.Services
{
	public class StylesheetGenerator
	{
		/// <summary>
		/// "touch-theme.Light.Blue.css" gives Theme "Light" and Accent "Blue"; "app.theme.Dark.css"
		/// gives Theme "Dark" and an empty Accent.
		/// </summary>
		public static Regex ThemeStylesheetRegex =
			new Regex(@"^(touch-theme|app\.theme)\.(?'Theme'\w+)\.((?'Accent'\w+)\.)?css$");
		public static Regex ThemeVariableRegex =
			new Regex(@"(?'Item'(?'Before'\w+:\s*)\/\*\s*(?'Name'(@[\w\.]+(,\s*)?)+)\s*\*\/(?'Value'.+?))(?'After'(!important)?;\s*)$",
				RegexOptions.Multiline);

		private string _template;
		private JObject _theme, _accent;
		private string[] _dependencies;
		/// <summary>
		/// Per-instance lookup cache; misses are stored as null so they are not searched again.
		/// </summary>
		private SortedDictionary<string, string> _themeVariables =
			new SortedDictionary<string, string>();

		public StylesheetGenerator(string theme, string accent)
		{
			var cssPath = System.Web.HttpContext.Current.Server.MapPath("~/css");
			var templatePath = Path.Combine(cssPath, "daf", "touch-theme.css");
			// Without the template every field stays null, and ToString works on an empty string.
			if (File.Exists(templatePath))
			{
				_template = File.ReadAllText(templatePath);

				var themePath = Path.Combine(cssPath, "themes", $"touch-theme.{theme}.json");
				var accentPath = Path.Combine(cssPath, "themes", $"touch-accent.{accent}.json");
				// Theme and accent load only as a pair; if either file is missing, variable
				// substitution is skipped.
				if (File.Exists(themePath) && File.Exists(accentPath))
				{
					_accent = JObject.Parse(File.ReadAllText(accentPath));
					_theme = JObject.Parse(File.ReadAllText(themePath));
				}

				// Paths are listed even if the JSON files do not exist, so the cache entry still
				// depends on them.
				_dependencies = new[]
				{
					templatePath,
					themePath,
					accentPath,
					System.Web.HttpContext.Current.Server.MapPath("~/touch-settings.json")
				};
			}
		}

		public static string ThemeIconsQueryParameter
		{
			get
			{
				string icons = ThemeIcons;
				// For example, "outlined" gives "&_icons=outlined"; "filled" or no setting gives
				// null.
				if (!string.IsNullOrEmpty(icons))
				{
					icons = "&_icons=" + icons;
				}
				return icons;
			}
		}

		public static string ThemeIcons
		{
			get
			{
				string icons = (string)ApplicationServicesBase.Settings("ui.theme.icons");
				if (icons == "filled")
				{
					icons = null;
				}
				return icons;
			}
		}

		public static string Compile(string fileName)
		{
			// Caching
			var url = System.Web.HttpContext.Current.Request.RawUrl;
			// Only /appservices/ requests are cached, keyed by the full raw URL including its
			// query string.
			if (!url.Contains("/appservices/"))
			{
				url = null;
			}
			string css = null;
			// look for cached css
			if (!(string.IsNullOrEmpty(url)))
			{
				css = (string)System.Web.HttpContext.Current.Cache[url];
			}
			// Update when not cached
			if (string.IsNullOrEmpty(css))
			{
				Match m = ThemeStylesheetRegex.Match(fileName);
				if (m.Success)
				{
					StylesheetGenerator generator = new StylesheetGenerator(
						m.Groups["Theme"].Value, m.Groups["Accent"].Value);
					css = generator.ToString();
					if (!(string.IsNullOrEmpty(url)))
					{
						System.Web.HttpContext.Current.Cache.Add(url, css,
							new CacheDependency(generator._dependencies),
							Cache.NoAbsoluteExpiration, Cache.NoSlidingExpiration,
							CacheItemPriority.Normal, null);
					}
				}
				else
				{
					// Names that do not match produce empty CSS and are not cached.
					css = string.Empty;
				}
			}
			return css;
		}

		public static string Minify(string css)
		{
			// Drops element names before ids, e.g. "div#main" becomes "#main".
			css = Regex.Replace(css, @"[a-zA-Z]+#", "#");
			css = Regex.Replace(css, @"[\n\r]+\s*", string.Empty);
			css = Regex.Replace(css, @"\s\s+", " ");
			css = Regex.Replace(css, @"\s?([:,;{}])\s?", "$1");
			css = css.Replace(";}", "}");
			// Runs after spacing is collapsed, so "margin: 0px;" becomes "margin:0;".
			css = Regex.Replace(css, @"([\s:]0)(px|pt|%|em)", "$1");
			css = Regex.Replace(css, @"/\*[\d\D]*?\*/", string.Empty);
			return css;
		}

		public static string ConfigureMaterialIconFont(string css)
		{
			var iconFontsWeight = ThemeIcons;
			if (string.IsNullOrEmpty(iconFontsWeight))
			{
				// With no icons setting, or with "filled", the Regular font file is kept and only
				// gets its hash parameter.
				iconFontsWeight = "Regular";
			}
			var newFilename = string.Format("MaterialIcons-{0}.woff2", iconFontsWeight);
			newFilename += AppResourceManager.ToHashQueryParam(
				"~/fonts/" + newFilename);
			css = Regex.Replace(css, @"MaterialIcons-Regular.woff2", newFilename);
			newFilename = "MaterialIcons-outlined.woff2";
			newFilename += AppResourceManager.ToHashQueryParam(
				"~/fonts/" + newFilename);
			css = Regex.Replace(css, @"MaterialIcons-Outlined.woff2", newFilename);

			return css;
		}

		public override string ToString()
		{
			// Update Material Design Icon fonts with correct weight
			string css = ConfigureMaterialIconFont(_template ?? string.Empty);

			// Substitution needs the template and both JSON files.
			if (!string.IsNullOrEmpty(_template) && _theme != null && _accent != null)
			{
				css = ThemeVariableRegex.Replace(css, DoReplaceThemeVariables);
			}

			if (ApplicationServicesBase.EnableMinifiedCss)
				css = Minify(css);

			// Runs after minification, so url() rewriting sees the final text.
			css = ApplicationServicesBase.CssUrlRegex.Replace(css, ApplicationServicesBase.DoReplaceCssUrl);
			return css;
		}

		protected string DoReplaceThemeVariables(Match m)
		{
			// [item] [name] [value]
			var name = m.Groups["Name"].Value;
			var before = m.Groups["Before"].Value;
			var after = m.Groups["After"].Value;
			var names = name.Split(',');
			string value = null;

			// Each name drops its leading '@'. For "@a, @b", a is tried first and b only if a is
			// empty.
			foreach (var n in names)
				if (TryGetThemeVariable(n.Trim().Substring(1), out value))
					break; // use first value when in a left:right expression

			if (string.IsNullOrEmpty(value))
			{
				// When no lookup gives a value, the template's own value is kept.
				value = m.Groups["Value"].Value;
			}
			if (ApplicationServicesBase.EnableMinifiedCss)
				return before + value + after;
			else
				return before + " /*" + name + "*/ " + value + after;
		}

		protected bool TryGetThemeVariable(string name, out string value)
		{
			if (!_themeVariables.TryGetValue(name, out value))
			{
				JToken t = null;
				// For theme name "Light", "theme.background" checks the accent's
				// theme.Light.background first, then the theme file's background.
				if (name.StartsWith("theme."))
				{
					// It's looking for a custom value in theme
					t = ApplicationServicesBase.TryGetJsonProperty(_accent,
					String.Join(".", "theme", _theme["name"], name.Substring(6)));
					if (t == null || t.Type == JTokenType.Null)
					{
						// settle for the theme's default value
						t = ApplicationServicesBase.TryGetJsonProperty(_theme, name.Substring(6));
					}
				}
				else
				{
					// Look up value in accent first - accent might be theme-specific
					t = ApplicationServicesBase.TryGetJsonProperty(_accent,
						String.Join(".", "theme", _theme["name"], name));
					if (t == null || t.Type == JTokenType.Null)
					{
						t = ApplicationServicesBase.TryGetJsonProperty(_accent, name);
					}
				}
				if (t != null && t.Type != JTokenType.Null)
				{
					value = (string)t;
				}
				// Stores the result even when it is null.
				_themeVariables[name] = value;
			}
			return !string.IsNullOrEmpty(value);
		}
	}
}
