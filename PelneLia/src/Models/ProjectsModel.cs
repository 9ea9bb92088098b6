using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

using PelneLia.Data;
using PelneLia.Rules;

namespace PelneLia.Models
{
    /// <summary>
    /// A project of the builder: the folder {BuilderRoot}/Projects/{Name}.
    /// </summary>
    public class ProjectsModel : BusinessObjectModel
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Path { get; set; }

        public string Language { get; set; }

        public string Framework { get; set; }

        public string Group { get; set; }

        public string Type { get; set; }

        public string Uri { get; set; }

        public DateTime? Created { get; set; }

        public DateTime? Modified { get; set; }

        public string Namespace { get; set; }

        /// <summary>
        /// The extension of the rules' code files in the project's language.
        /// </summary>
        public string CodeFileExtension
        {
            get
            {
                return Language == "VB" ? ".vb" : ".cs";
            }
        }

        public string GetFullPath()
        {
            return System.IO.Path.Combine(ProjectsBusinessRules.BuilderRoot, "Projects", Name);
        }

        public string GetAppFolder()
        {
            return System.IO.Path.Combine(GetFullPath(), "app");
        }

        /// <summary>
        /// The folder app/controllers, or null when the project has none.
        /// </summary>
        public string GetControllersFolder()
        {
            string folder = System.IO.Path.Combine(GetAppFolder(), "controllers");
            return Directory.Exists(folder) ? folder : null;
        }

        public string GetRulesFolder()
        {
            return System.IO.Path.Combine(GetAppFolder(), "rules");
        }

        public List<string> EnumerateControllerFileNames()
        {
            return EnumerateControllerFileNames("*.xml");
        }

        /// <summary>
        /// The controller files that match the mask, sorted; models (*.model.xml) are left out.
        /// </summary>
        public List<string> EnumerateControllerFileNames(string mask)
        {
            List<string> files = new List<string>();
            string folder = GetControllersFolder();
            if (Directory.Exists(folder))
                foreach (string file in Directory.GetFiles(folder, mask))
                    if (file.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) && !file.EndsWith(".model.xml", StringComparison.OrdinalIgnoreCase))
                        files.Add(file);
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        public List<string> EnumeratePageFileNames()
        {
            List<string> files = new List<string>();
            string folder = System.IO.Path.Combine(GetAppFolder(), "pages");
            if (Directory.Exists(folder))
                files.AddRange(Directory.GetFiles(folder, "*.html"));
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files;
        }

        /// <summary>
        /// The text of app/touch-settings.json ("{}" when there is none).
        /// </summary>
        public string ReadSettingsFieldValue()
        {
            string fileName = System.IO.Path.Combine(GetAppFolder(), "touch-settings.json");
            if (!File.Exists(fileName))
                return "{}";
            return File.ReadAllText(fileName);
        }

        public void WriteSettingsFieldValue(string value)
        {
            File.WriteAllText(System.IO.Path.Combine(GetAppFolder(), "touch-settings.json"), value);
            // the next read parses the file again (AccessControlRuleBusinessRules.AllRules)
            System.Web.HttpContext.Current.Cache.Remove("touch-settings.json/access-control-rules");
        }

        /// <summary>
        /// The text of Project.Config.xml, or null.
        /// </summary>
        public string ReadConfigFieldValue()
        {
            string fileName = System.IO.Path.Combine(GetFullPath(), "Project.Config.xml");
            if (!File.Exists(fileName))
                return null;
            return File.ReadAllText(fileName);
        }

        /// <summary>
        /// The text of an element of Project.Config.xml, or null.
        /// </summary>
        public string ReadConfigElement(string name)
        {
            string config = ReadConfigFieldValue();
            if (config == null)
                return null;
            Match m = Regex.Match(config, String.Format(@"<{0}>(.*?)</{0}>", name));
            if (!m.Success)
                return null;
            return m.Groups[1].Value;
        }

        /// <summary>
        /// Turns a name into a key for URLs (runs of other characters than letters, digits, '_'
        /// and '-' become '-') that is unique among the keys given so far, which it joins.
        /// </summary>
        public static string ToApiKey(string name, HashSet<string> keys)
        {
            string key = Regex.Replace(name ?? String.Empty, @"[^\w\-]+", "-");
            string result = key;
            int suffix = 1;
            while (keys.Contains(result))
                result = key + suffix++;
            keys.Add(result);
            return result;
        }
    }
}
