/*
 * Handles the REST rules for user controls stored under /a:application/a:userControls in the
 * application document: listing, inserting, updating, renaming and removing them, and opening a
 * control's code file in an external tool. Each edit runs inside a PageNavigator.Run delegate, and
 * a StudioTransaction is assigned to the navigator before any change so that the change is logged
 * as an insert, update, rename or delete. Rename and remove also change or delete a:control
 * elements anywhere in the application whose name equals the user control's name, so that
 * references from pages stay consistent. Reads go through AllUserControls, which narrows the list
 * to the control named in the request URL, if there is one, and sorts by name.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Data;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using System.IO;
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using PelneLia.Data;
using PelneLia.Models;
using PelneLia.Rules;
using PelneLia.Services.Rest;

namespace PelneLia.Rules {
    public class UserControlsBusinessRules: SharedBusinessRules {
        /// <summary>
        /// The old name is the first field value of the "UserControls" resource record. If
        /// ChangeUserControlIdentifier returns a message, newIdentifier is set back to the old name
        /// so that refreshSelf points at the unchanged control. The result still reports success =
        /// true and carries the message in verifyResult.
        /// </summary>
        [Rule("rename")]
        public void renameImplementation(UserControlsModel instance) {
            string newIdentifier = ReadNewIdentifier();
            string identifierType = ReadIdentifierType();
            
            var record = Resource["UserControls"];
            string oldIdentifier = (string)record[0].Value;

            // The resource's own URL is always sent back for refresh, whether or not the rename
            // succeeded.
            var refreshParent = new HashSet<string>() { Resource.SelfUrl };
            string message = null;

            var pageNav = new PageNavigator("/a:application/a:userControls/a:userControl", record, "[@name='{0}']");

            pageNav.Run(delegate {
                message = ChangeUserControlIdentifier(pageNav, oldIdentifier, newIdentifier, identifierType);
                if (!String.IsNullOrEmpty(message))
                    newIdentifier = oldIdentifier;
            });

            RESTfulResult = new { 
                success = true,
                refreshParent,
                refreshSelf = new string[] { newIdentifier },
                verifyResult = message
            };
        }

        /// <summary>
        /// Returns null on success or a message explaining the refusal. The duplicate check
        /// compares against every userControl name, ignoring case, and includes the control being
        /// renamed. For example, renaming "Snippet1" to "SNIPPET1" is refused as taken, and so is
        /// renaming a control to its current name.
        /// </summary>
        public string ChangeUserControlIdentifier(DataNavigator nav, 
            string oldIdentifier, string newIdentifier, string identifierType) {
            bool duplicateIdentifier = false;
            nav.Select("//a:userControl");
            while(nav.MoveNext()) {
                if (newIdentifier.Equals(nav.GetAttribute("name"), StringComparison.OrdinalIgnoreCase))
                    duplicateIdentifier = true;
            }
            nav.EndSelect();

            if (duplicateIdentifier)
                return "That user control name is already taken.";
            // The validity check runs only after the duplicate check, so a name that is both taken
            // and invalid gets the "taken" message.
            if(!DataNavigator.IsValidIdentifier(newIdentifier))
                return "This is not a valid identifier for a page.";
						
			// perform the transaction
            nav.Transaction = new StudioTransaction() {
                Log = StudioLog.Application,
                Kind = LogTransactionKind.Rename,
                UserControl = true,
                KindValue = newIdentifier
            };

            // Each a:control element anywhere in the application whose name exactly matches the
            // old name is pointed at the new name. The XPath match is case-sensitive, unlike the
            // duplicate check above.
            nav.Select("/a:application//a:control[@name='{0}']", oldIdentifier);
            while (nav.MoveNext())
                nav.SetAttribute("name", newIdentifier);
            nav.EndSelect();

            // The selections above are closed at this point, so this call renames the userControl
            // element that the navigator was positioned on when the method was called.
            nav.SetAttribute("name", newIdentifier);
            
            Resource.WasMoved = true;

            return null;
        }
                
        /// <summary>
        /// UseSelfAsGenericDataParameter is called before removeImplementation, which reads the
        /// generic data parameter. This lets a delete issued on a single resource reuse the
        /// list-based removal logic.
        /// </summary>
        [Rule("Delete")]
        public void DeleteImplementation(UserControlsModel instance) {
            PreventDefault();
            UseSelfAsGenericDataParameter();
            // force URL wide delete, typically from a grid or list
            removeImplementation(instance);
        }
        /// <summary>
        /// The transaction tags the insert with type="userControl" so the log entry identifies what
        /// was added.
        /// </summary>
        [Rule("Insert")]
        public void InsertImplementation(UserControlsModel userControl) {
            PreventDefault();
            PageNavigator userControlNav = new PageNavigator("/a:application/a:userControls") {
                Transaction = new StudioTransaction() {
                    Log = StudioLog.Application,
                    Kind = LogTransactionKind.Insert,
                    KindAttributeName = "type",
                    KindAttributeValue = "userControl",
                    UserControl = true
                }
            };
            userControlNav.Run(delegate {
                CreateUserControl(userControlNav, userControl);
            });
        }

        /// <summary>
        /// When the model has no name, "Snippet1" is used. EnsureUniqueIdentifier can change the
        /// name through ref, and the final value is written back to the model and to the
        /// transaction, so the caller and the log see the name that was actually stored.
        /// </summary>
        public void CreateUserControl(PageNavigator nav, UserControlsModel userControl) {
            string identifier = userControl.Name;

            if (String.IsNullOrEmpty(identifier))
                identifier = "Snippet1";
            // The name goes into the markup and into every XPath lookup of the control, so it
            // must be an identifier, as rename requires.
            if (!DataNavigator.IsValidIdentifier(identifier))
                RESTfulResource.ThrowError(400, "invalid_argument", "The user control name '{0}' is not valid.", identifier);

            string markup = String.Format("<userControl name=\"{0}\" xmlns=\"urn:schemas-velsalia-com:data-aquarium-application\"/>", identifier);
            markup = nav.EnsureUniqueIdentifier(markup, ref identifier, "a:userControl/@name", "Snippet1");

            userControl.Name = identifier;
            nav.Transaction.AddValue("Name", identifier);
            // The new element is appended under a:userControls. It is then looked up again by its
            // final name so that its prefix, generate mode and starter body can be set.
            nav.Append(markup);

            if (nav.SelectAndMoveNext("a:userControl[@name='{0}']", identifier)) {
                nav.SetAttribute("prefix", "uc", "Prefix");
                nav.SetAttribute("generate", "Always", "Generate");
                // The starter body is an HTML page with a div whose id is the control's name and
                // which has data-app-role="page".
                nav.SetElement("body", String.Format(
@"<!doctype html>
<html>
<body>
    <div id=""{0}"" data-app-role=""page"" >
    This is <b>{0}</b>.
    </div>
</body>
</html>", identifier), "Body");
            }
            // EndSelect runs whether or not the lookup matched, which keeps the navigator's
            // selection state balanced.
            nav.EndSelect();
        }

        /// <summary>
        /// Any failure, including a missing code file, is rethrown as a RESTfulResourceException
        /// under "appstudio" with the original message appended.
        /// </summary>
        [Rule("startDevTool")]
        public void startDevToolImplementation(UserControlsModel instance) {
            try {
                ProjectsModel project = ProjectsBusinessRules.FindProject();
                string filePath = null;
                UserControlsModel userControl = GetUserControl();
                // A FileName is only set by AllUserControls for FirstTimeOnly controls whose file
                // exists. Its forward slashes are turned into backslashes before it is joined to
                // the app folder.
                if (userControl != null && !String.IsNullOrEmpty(userControl.FileName))
                    filePath = Path.Combine(project.GetAppFolder(), userControl.FileName.Replace("/", "\\"));
                if (String.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                    throw new Exception("The code file does not exists.");
                // The builder executable receives the project's full path after -Develop and the
                // code file after -CodeFile, each quoted.
                var process = new Process() {
                    StartInfo = {
                        FileName = Path.Combine(ProjectsBusinessRules.BuilderLocation, "velsalia.exe"),
                        UseShellExecute = false,
                        Arguments = String.Format("-Develop \"{0}\" -CodeFile \"{1}\"", project.GetFullPath(), filePath)
                    }
                };
                if (process.Start())
                    RESTfulResult = new {
                        success = true
                    };
                else
                    RESTfulResult = new {
                        error = "Failed to start visual studio."
                    };
                // Disposing the Process object releases this handle only; the launched tool keeps
                // running.
                process.Dispose();
            }
            catch (Exception ex) {
                throw new RESTfulResourceException("appstudio",
                    "Unable to start the development tool. " + ex.Message);
            }
        }

        /// <summary>
        /// Every item in the data list is expected to carry _links.self.href ending in
        /// /user-controls/{name}, and items whose href doesn't match are skipped. For example,
        /// ".../user-controls/Header" yields "Header". The greedy ".+" takes everything after the
        /// last "/user-controls/" up to the end, slashes included.
        /// </summary>
        [Rule("remove")]
        public void removeImplementation(UserControlsModel instance) {
            PreventDefault();
            
            var data = ReadGenericDataParameter();
            
            var refreshParent = new HashSet<string>();
            var refreshSelf = new HashSet<string>();

            PageNavigator userControlNav = new PageNavigator("/a:application/a:userControls");

            userControlNav.Run(delegate {
                foreach (JToken item in data) {
                    string href = Convert.ToString(item.SelectToken("_links.self.href"));
                    Match m = Regex.Match(href, @"/user-controls/(?'Name'.+)$");
                    if (m.Success) {
                        string userControlName = m.Groups["Name"].Value;
                        // A fresh transaction is created for each item, so every removed control
                        // is logged as its own delete.
                        userControlNav.Transaction = new StudioTransaction() {
                            Log = StudioLog.Application,
                            Kind = LogTransactionKind.Delete,
                            UserControl = true
                        };
                        userControlNav.Transaction.Target["userControl"] = userControlName;
                        refreshParent.Add(href);
                        
                        Resource.WasMoved = true;

                        // Usages are cloned into a list during the scan and deleted only after the
                        // iterator has finished, so the tree is not modified while the XPath
                        // iterator is walking it.
                        var instances = new List<XPathNavigator>();

                        userControlNav.Select("/a:application//a:control[@name='{0}']", userControlName);
                        // find usages
                        while (userControlNav.MoveNext()) {
                            instances.Add(userControlNav.Iterator.Current.Clone());
                            // For each usage, the enclosing page's name is lowercased and prefixed
                            // with "page:" so the client can refresh that page. The inner
                            // EndSelect runs even when no page ancestor is found, which returns
                            // the navigator to the control iteration.
                            if (userControlNav.SelectAndMoveNext("ancestor::a:page")) {
                                refreshSelf.Add("page:" + userControlNav.GetAttribute("name").ToLower());
                            }
                            userControlNav.EndSelect();
                        }
                        userControlNav.EndSelect();
                        // remove usages
                        foreach(XPathNavigator nav in instances)
                            nav.DeleteSelf();
                        // The definition itself is deleted last, after all of its usages are gone.
                        if (userControlNav.SelectAndMoveNext("a:userControl[@name='{0}']", userControlName)) {
                            userControlNav.Delete();
                        }
                        userControlNav.EndSelect();
                    }
                }
            });

            RESTfulResult = new { 
                success = true,
                refreshParent, 
                refreshSelf
            };
        }

        /// <summary>
        /// Only Generate and Body are written, and only when marked modified; name and prefix are
        /// never changed here.
        /// </summary>
        [Rule("Update")]
        public void UpdateImplementation(UserControlsModel userControl) {
            PreventDefault();
            var record = Resource["UserControls"];
            var pageNav = new PageNavigator("/a:application/a:userControls/a:userControl", record, "[@name='{0}']");
           pageNav.Transaction = new StudioTransaction() {
                Log = StudioLog.Application,
                Kind = LogTransactionKind.Update,
                UserControl = true
            };
            pageNav.Run(delegate {
                PersistModifiedProperties(pageNav, userControl);
            });
        }

        protected void PersistModifiedProperties(DataNavigator nav, UserControlsModel userControl) {
            if (userControl[UserControlsDataField.Generate].Modified)
                nav.SetAttribute("generate", userControl.Generate, "Generate");
            // body
            if (userControl[UserControlsDataField.Body].Modified)
                nav.SetElement("body", userControl.Body, "Body");
        }

        [Rule("GetData")]
        public void GetDataImplementation(ControllersModel instance) {
            // The result is either every user control or just the one named in the request URL,
            // sorted by name.
            ResultSetArray = AllUserControls();
        }

        public static UserControlsModel GetUserControl() {
            List<UserControlsModel> userControls = AllUserControls();
            // The list holds the control that the request names; without a name it is sorted by
            // name, so this is the alphabetically first control, or null when there are none.
            if (userControls.Count > 0)
                return userControls[0];
            return null;
        }

        /// <summary>
        /// The name filter is an ordinal, case-sensitive comparison against the first identifier
        /// field from the URL. When there is no identifier, every control is returned.
        /// </summary>
        public static List<UserControlsModel> AllUserControls() {
            var list = new List<UserControlsModel>();
            FieldValue[] identifier = RESTfulResource.Current.LookupNavigationIdentifier("UserControls");
            PageNavigator nav = new PageNavigator("/a:application/a:userControls/a:userControl");
            while (nav.MoveNext()) {
                if (identifier != null && nav.GetAttribute("name") != Convert.ToString(identifier[0].Value))
                    continue;
                var userControl = new UserControlsModel() {
                    Name = nav.GetAttribute("name"),
                    Prefix = nav.GetAttribute("prefix"),
                    Generate = nav.GetAttribute("generate"),
                    Body = nav.GetElement("a:body")
                };
                // Only FirstTimeOnly controls get a FileName. controls/{Name}.html is tried first,
                // then controls/{Name}.ascx; for "Header" that means controls/Header.html, then
                // controls/Header.ascx. Errors from the file checks are swallowed, leaving
                // FileName unset.
                if (userControl.Generate == "FirstTimeOnly") {
                    ProjectsModel project = ProjectsBusinessRules.FindProject();
                    string appFolder = project.GetAppFolder();
                    string relativePath = String.Format("controls/{0}.html", userControl.Name);
                    string controlPath = Path.Combine(appFolder, relativePath);
                    try {
                        if (File.Exists(controlPath))
                            userControl.FileName = relativePath;
                        else {
                            relativePath = String.Format("controls/{0}.ascx", userControl.Name);
                            controlPath = Path.Combine(appFolder, relativePath);
                            if (File.Exists(controlPath))
                                userControl.FileName = relativePath;
                        }
                    }
                    catch (Exception) {
                    }
                }
                list.Add(userControl);
            }
            // CompareTo on strings uses the current culture, so the sort order can differ from
            // ordinal order.
            list.Sort(delegate(UserControlsModel a, UserControlsModel b) {
                return a.Name.CompareTo(b.Name);
            });            
            return list;
        }
    }
}
