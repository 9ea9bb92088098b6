/*
 * Reads the builder's projects from the folders under {BuilderRoot}/Projects and serves them as a
 * result set, plus downloads of a project's settings and config. Folder paths come from app
 * settings, resolved against the application base directory. The project a request works on is
 * found by rebuilding the whole list and matching each Id to the request's Projects identifier, so
 * every FindProject call rescans the disk.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;

using PelneLia.Data;
using PelneLia.Handlers;
using PelneLia.Models;
using PelneLia.Services.Rest;

namespace PelneLia.Rules {
    public class ProjectsBusinessRules : SharedBusinessRules {

        /// <summary>
        /// The builder's data folder (setting BuilderRoot; a relative path is taken from the web root).
        /// </summary>
        public static string BuilderRoot {
            get {
                return ToFullPath(ConfigurationManager.AppSettings["BuilderRoot"]);
            }
        }

        /// <summary>
        /// The folder of the builder program (setting BuilderLocation).
        /// </summary>
        public static string BuilderLocation {
            get {
                return ToFullPath(ConfigurationManager.AppSettings["BuilderLocation"]);
            }
        }

        private static string ToFullPath(string path) {
            if (String.IsNullOrEmpty(path))
                return path;
            // Path.Combine keeps an absolute setting as it is and joins a relative one to the base
            // directory; GetFullPath then folds segments such as "..", e.g. "..\Builder" under
            // C:\Site\ gives C:\Builder.
            return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, path));
        }

        [Rule("GetData")]
        public void GetDataImplementation(ProjectsModel instance) {
            ResultSetArray = AllProjects();
        }

        [Rule("downloadSettings")]
        public void downloadSettingsImplementation(ProjectsModel instance) {
            // The content comes from the project that FindProject finds again from the request,
            // not from the instance argument; SelectFieldValue("Settings") names the field being
            // downloaded.
            BlobHandlerInfo.Current.Write(SelectFieldValue("Settings"), FindProject().ReadSettingsFieldValue(), "application/json", "touch-settings.json");
        }

        [Rule("downloadConfig")]
        public void downloadConfigImplementation(ProjectsModel instance) {
            BlobHandlerInfo.Current.Write(SelectFieldValue("Config"), FindProject().ReadConfigFieldValue(), "text/xml", "Project.Config.xml");
        }

        /// <summary>
        /// The projects in {BuilderRoot}/Projects, by folder name.
        /// </summary>
        public static List<ProjectsModel> AllProjects() {
            List<ProjectsModel> projects = new List<ProjectsModel>();
            string folder = Path.Combine(BuilderRoot, "Projects");
            if (!Directory.Exists(folder))
                return projects;
            string[] paths = Directory.GetDirectories(folder);
            // Sorting without regard to case fixes the order of the rows, and with it the order in
            // which names reach ToApiKey.
            Array.Sort(paths, StringComparer.OrdinalIgnoreCase);
            // One set serves the whole scan and is passed to ToApiKey with each folder name.
            HashSet<string> keys = new HashSet<string>();
            foreach (string path in paths) {
                ProjectsModel project = new ProjectsModel {
                    Name = Path.GetFileName(path),
                    Path = path,
                    Created = Directory.GetCreationTime(path),
                    Modified = Directory.GetLastWriteTime(path)
                };
                project.Id = ProjectsModel.ToApiKey(project.Name, keys);
                project.Namespace = project.ReadConfigElement("namespace");
                project.Language = project.ReadConfigElement("language");
                projects.Add(project);
            }
            return projects;
        }

        /// <summary>
        /// The project named by the request's "projects" identifier, or null.
        /// </summary>
        public static ProjectsModel FindProject() {
            FieldValue[] identifier = RESTfulResource.Current["Projects"];
            if (identifier == null)
                return null;
            string id = Convert.ToString(identifier[0].Value);
            // The derived Id must match exactly, case included; no match gives null.
            return AllProjects().Find(p => p.Id == id);
        }
    }
}
