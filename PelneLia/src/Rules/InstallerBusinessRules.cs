/*
 * Business rules for an installer model that keep a local "Library" folder under the builder root
 * in step with a status manifest. They also save uploaded files, forward installer actions and
 * report the builder version. libraryStatus stores an MD5 of the manifest in manifest.txt and
 * wipes the feature-set folders when that hash changes, then lists the non-public manifest files
 * whose local copy is missing or differs. save writes an upload under Library, or under its parent
 * for .msi files, after checking the resolved path; for an .msi it then starts the file and sends
 * "exit". Update, Insert and Delete always throw after PreventDefault.
 */
using System;
using PelneLia.Data;
using System.Data;
using System.IO;
using PelneLia.Models;
using PelneLia.Rules;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using PelneLia.Services;
using System.Collections.Generic;

namespace PelneLia.Rules
{
    #region Installer
                        
    /// <summary>
    /// Each public method carries a Rule attribute naming the rule it serves, reads request
    /// parameters through SelectFieldValue and reports through result properties set on this
    /// instance.
    /// </summary>
    public class InstallerBusinessRules : PelneLia.Data.BusinessRules
    {
                                        [Rule("libraryStatus")]
        public void libraryStatusImplementation(PelneLia.Models.InstallerModel instance)
        {
            string rootDirectoryPath = Path.Combine(PelneLia.Rules.ProjectsBusinessRules.BuilderRoot, "Library");
            
            string manifestContent = (string) this.SelectFieldValue("Parameters_Manifest");
            var reader = new StringReader(manifestContent);
            XPathDocument document = new XPathDocument(reader);
            XPathNavigator navigator = document.CreateNavigator();
            // The hash is taken over the navigator's OuterXml, not the raw parameter text, so it
            // reflects the parsed document.
            string manifestContentAsXml = navigator.OuterXml;
            string manifestContentHash = Data.TextUtility.ToMD5Hash(manifestContentAsXml);
            string currentManifestFilePath = new Uri(Path.Combine(rootDirectoryPath, "manifest.txt")).LocalPath;
            // The manifest counts as changed when no hash has been stored yet or the stored hash
            // differs from the new one.
            bool manifestChanged = !File.Exists(currentManifestFilePath) || File.ReadAllText(currentManifestFilePath) != manifestContentHash;

            if (manifestChanged)
            {
                // The new hash is written before the folders are removed, so a folder that fails
                // to delete must take the hash file with it.
                File.WriteAllText(currentManifestFilePath, manifestContentHash);

                // Each existing feature-set folder is deleted recursively, dropping files built
                // against the old manifest.
                string[] featurSets = new string[] { "Standard", "Premium", "Unlimited", "Enterprise" };

                foreach (string featureSet in featurSets)
                {
                    string featureLocation = Path.Combine(rootDirectoryPath, featureSet);
                    if (Directory.Exists(featureLocation))
                    {
                        try
                        {
                            Directory.Delete(featureLocation, true);
                        }
                        catch (Exception)
                        {
                            // the next call sees the manifest as changed and tries again
                            File.Delete(currentManifestFilePath);
                        }
                    }
                }


            }

            var result = new List<object>();

            // Only file elements marked public='false' are checked; any others are never reported.
            var files = navigator.Select("/status/files/file[@public='false']");
            while (files.MoveNext())
            {
                string md5 = files.Current.GetAttribute("md5", string.Empty);
                string filename = files.Current.GetAttribute("name", string.Empty);
                // Passing the combined path through Uri.LocalPath yields a normalized local path
                // for the existence check and read.
                var currentFilePath = new Uri(Path.Combine(rootDirectoryPath, filename)).LocalPath;
 
                bool replaceFile = false;
                if (!File.Exists(currentFilePath))
                {
                    replaceFile = true;
                }
                else
                {
                    var contentAsBytes = File.ReadAllBytes(currentFilePath);
                    
                    // A hash mismatch marks the file for replacement unless a leading UTF-8 byte
                    // order mark explains the difference.
                    if (md5 != Data.TextUtility.ToMD5Hash(contentAsBytes))
                    {
                        replaceFile = true;
                        // check for a UTF-8 byte order mark (239, 187, 191) at the start of the file.
                        if (contentAsBytes.Length > 3 && contentAsBytes[0] == 239 && contentAsBytes[1] == 187 && contentAsBytes[2] == 191)
                        {
                            // Example: a 100-byte file starting with 239, 187, 191 is rehashed
                            // over its last 97 bytes, and if that matches the manifest the file is
                            // kept. A file of exactly 3 bytes is not stripped because the length
                            // test needs more than 3.
                            var temp = new byte[contentAsBytes.Length - 3];
                            Array.Copy(contentAsBytes, 3, temp, 0, contentAsBytes.Length - 3);
                            if (md5 == Data.TextUtility.ToMD5Hash(temp))
                            {
                                replaceFile = false;
                            }
                            else if (contentAsBytes.Length > 6 && contentAsBytes[3] == 239 && contentAsBytes[4] == 187 && contentAsBytes[5] == 191)
                            {
                                // A second mark directly after the first also keeps the file, and
                                // no hash is compared in that case.
                                replaceFile = false;
                            }
                        }
                    }
                }


                if (replaceFile)
                {
                    // Each entry carries only the file name.
                    result.Add(new
                    {
                        name = filename
                    });
                }

            }

            // The list is returned wrapped in a "d" property.
            this.RESTfulResult = new
            {
                d = result
            };
        }

                
                [Rule("Update")]
        public void UpdateImplementation(PelneLia.Models.InstallerModel instance)
        {
            // The default action is suppressed and the exception reports the operation as
            // unsupported.
            this.PreventDefault();
            throw new System.Exception("'Installer' Update is not implemented");
        }
        
                                        [Rule("execute")]
        public void executeImplementation(PelneLia.Models.InstallerModel instance)
        {
            string action = (string) this.SelectFieldValue("Parameters_Action");

            var args = (string) this.SelectFieldValue("Parameters_Args");
            // Args are optional: an empty or null value passes a null JObject, while text that is
            // not a JSON object makes Parse throw.
            JObject jArgs = null;
            if (!string.IsNullOrEmpty(args))
            {
                jArgs = JObject.Parse(args);
            }

            ApplicationServices.SendInstallerAction(action, jArgs);
        }
        
                                        [Rule("save")]
        public void saveImplementation(PelneLia.Models.InstallerModel instance)
        {
            string rootDirectoryPath = Path.Combine(PelneLia.Rules.ProjectsBusinessRules.BuilderRoot, "Library");
            string filename = (string) this.SelectFieldValue("Parameters_Name");
            try
            {
                // The extension check ignores case, so "SETUP.MSI" counts as an installer.
                var isInstaller = Path.GetExtension(filename).Equals(".msi", StringComparison.OrdinalIgnoreCase);
                if (isInstaller)
                {
                    // Installers go to the parent of Library, so "setup.msi" lands directly in the
                    // builder root.
                    rootDirectoryPath = Path.GetDirectoryName(rootDirectoryPath);
                }
                String destinationPath = new Uri(Path.Combine(rootDirectoryPath, filename)).LocalPath;
                // A name such as "..\x.txt" resolves outside the target folder and is rejected
                // here.
                if (!IsWithinDirectory(rootDirectoryPath, destinationPath))
                {
                    throw new Exception("The file name is not valid.");
                }
                // Subfolders named in the file name are created as needed before saving.
                string destinationFolder = Path.GetDirectoryName(destinationPath);
                if (!Directory.Exists(destinationFolder))
                {
                    Directory.CreateDirectory(destinationFolder);
                }

                // The uploaded content is read from the request file field "parameters.data".
                System.Web.HttpContext.Current.Request.Files["parameters.data"].SaveAs(destinationPath);
                if (isInstaller)
                {
                    // The saved installer is started as a process, and the message links to its
                    // saved location.
                    System.Diagnostics.Process.Start(destinationPath, string.Empty);
                    string message = string.Format("The installation of <a data-href=\"file://{1}\" href=\"#\" title=\"Click to copy the file location to the clipboard.\">{0}</a> has been started. Please follow the instructions in the <b>Setup Wizard</b>.<br/><br/>You can close this tab.", filename, destinationPath);
                    this.ResultSetObject = new { success = true, newViewState = true, message };
                    // send the exit action to the installer.
                    ApplicationServices.SendInstallerAction("exit");
                }
                else
                {
                    this.ResultSetObject = new { success = true };
                }
            }
            catch (Exception exception)
            {
                throw new Exception(string.Format("Unable to save '{0}. {1}", filename, exception.Message));
            }
        } 

        private static bool IsWithinDirectory(string directoryPath, string path)
        {
            // A separator is appended to the base so a sibling folder such as "Library2" does not
            // pass a plain prefix match against "Library"; the comparison ignores case.
            string basePath = Path.GetFullPath(directoryPath).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }
                
                [Rule("GetData")]
        public void GetDataImplementation(PelneLia.Models.InstallerModel instance)
        {
            this.ResultSet = CreateInstallerDataTable();            
        }

        /// <summary>
        /// The table has one string column, Version, and a single row filled from the studio
        /// configuration's "builderVersion" value.
        /// </summary>
        private DataTable CreateInstallerDataTable()
        {
            var studioConfig = ApplicationServices.LoadStudioConfig();
            var table = new DataTable();
            table.Columns.Add("Version", typeof(string));
            var row = table.NewRow();
            row["Version"] = studioConfig["builderVersion"];
            table.Rows.Add(row);

            return table;
        }
        
                
                [Rule("Insert")]
        public void InsertImplementation(PelneLia.Models.InstallerModel instance)
        {
            // As with Update, inserting is refused after the default action is suppressed.
            this.PreventDefault();
            throw new System.Exception("'Installer' Insert is not implemented");
        }
        
                
                [Rule("Delete")]
        public void DeleteImplementation(PelneLia.Models.InstallerModel instance)
        {
            // As with Update, deleting is refused after the default action is suppressed.
            this.PreventDefault();
            throw new System.Exception("'Installer' Delete is not implemented");
        }
        
            }
        #endregion
}
