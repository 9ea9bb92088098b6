/*
 * Implements the REST rules for the pages of an application project, editing the a:page elements
 * under /a:application/a:pages of an XML document through page navigators. The menu tree lives in
 * each page's path attribute as pipe-separated text, and a page's menu children are stored as the
 * siblings that follow it directly. Renaming, removing, moving and hiding therefore walk the
 * following siblings for as long as their normalized path keeps the parent's prefix. Most rule
 * methods read the target page from the Pages identifier, edit inside a navigator Run callback,
 * record a StudioTransaction describing the change, and set a RESTfulResult naming the tree nodes
 * the client should refresh, remove or select. AllPages reads the document back into PagesModel
 * objects, deriving each page's type, parent and name path, and caches the list for the rest of a
 * GET request.
 */
namespace PelneLia.Rules {
	using Newtonsoft.Json.Linq;
	using PelneLia.Data;
	using PelneLia.Models;
	using PelneLia.Services.Rest;
	using System;
	using System.Collections.Generic;
	using System.Drawing;
	using System.Linq;
	using System.Text;
	using System.Web;
	using System.Web.Caching;
	using System.Web.SessionState;
	using System.Text.RegularExpressions;
	using System.Xml.XPath;

	/// <summary>
	/// Rule handlers for the page list; the instance fields below carry state from CreatePage to
	/// createPageImplementation within one request.
	/// </summary>
	public class PagesBusinessRules : SharedBusinessRules {


		/// <summary>
		/// Name of the page created at the root by CreatePage; createPageImplementation passes it
		/// to the menu include step, and DoShowInMenu uses it as the transaction target when no
		/// Pages identifier is present.
		/// </summary>
		private string _targetPage;
		/// <summary>
		/// Set by CreatePage when a page is created at the root, so that createPageImplementation
		/// adds the new page to the menu after the insert has run.
		/// </summary>
		private bool _includeInMenu = false;

		/// <summary>
		/// Matches a segment wrapped between two ^word^ markers and keeps only the wrapped text
		/// through group 1, so "^x^Home^x^" compares as "Home" in PagesHaveSamePath.
		/// </summary>
		public static Regex PagePathCleanupRegex = new Regex(@"\^\w+\^([\s\S]+?)\^\w+\^");

		/// <summary>
		/// Matches a pipe together with any whitespace around it, so "Home  |Reports" and "Home |
		/// Reports" both normalize to "Home|Reports".
		/// </summary>
		public static Regex PagePathSeparatorRegex = new Regex(@"\s*\|\s*");

		/// <summary>
		/// Renames the specified page.
		/// </summary>
		[Rule("rename")]
		public void renameImplementation(PagesModel instance) {
			// identifierType is "text" to change the menu text or title; any other value renames
			// the page's name attribute.
			string newIdentifier = ReadNewIdentifier();
			string identifierType = ReadIdentifierType();
			FieldValue[] pageIdentifier = Resource["Pages"];
			// The current page name, kept so the client can go on selecting it if the change is
			// rejected.
			string oldIdentifier = (string) pageIdentifier[0].Value;
			// The client refreshes the resource it is showing after either kind of change.
			HashSet<string> refreshSelf = new HashSet<string>(new string[] { Resource.SelfUrl });
			string message = null;
			// The navigator is positioned on the a:page whose name equals the first Pages
			// identifier value.
			PageNavigator pageNav = new PageNavigator("/a:application/a:pages/a:page", pageIdentifier, "[@name='{0}']");
			pageNav.Run(() => {
				// ChangePageIdentifier returns a message only on failure; null means the change
				// was made.
				message = ChangePageIdentifier(pageNav, oldIdentifier, newIdentifier, identifierType);
				if (!string.IsNullOrEmpty(message)) {
					// On failure the node to reselect falls back to the unchanged name.
					newIdentifier = oldIdentifier;
				}
			});
			// A text change leaves the page name alone, so the selection stays on the page's
			// current name from the identifier.
			if (identifierType == "text") {
				newIdentifier = Convert.ToString(pageIdentifier[0].Value);
			}
			RESTfulResult = new {
				refreshParent = true,
				refreshSelf = refreshSelf,
				selectIdentifiers = new string[] { newIdentifier},
				message = message
			};
		}

		/// <summary>
		/// Changes the identifer of the specified page (either its name or its text (path attribute).
		/// </summary>
		/// <param name="nav">The XML Data Navigator for the specified project.</param>
		/// <param name="oldIdentifier">The identifer to replace.</param>
		/// <param name="newIdentifier">The new identifier/</param>
		/// <param name="identifierType">Either "text" or "identifier".</param>
		public string ChangePageIdentifier(DataNavigator nav, string oldIdentifier, string newIdentifier, string identifierType) {
			// Text changes go to the title when the page is outside the menu, or to the last path
			// segment when it is in the menu; name changes are handled in the else branch.
			if (identifierType == "text") {
				string path = nav.GetAttribute("path");
				// A pipe would add another level to the path, so it is rejected along with empty
				// text.
				if (string.IsNullOrEmpty(newIdentifier) || newIdentifier.Contains("|")) {
					return "Page content cannot be empty or include the pipe symbol (|).";
				}
				// A page without a path is not in the menu, so its visible text is the title
				// attribute.
				if (string.IsNullOrEmpty(path)) {
					// changing the tilte of the page
					nav.Transaction = new StudioTransaction() { Log = StudioLog.Application, Kind = LogTransactionKind.Update, Page = true };
					nav.SetAttribute("title", newIdentifier, "Title");
				} else { 
					// changing the text of the page
					if (PathOfPageWithoutParent(path).Equals(newIdentifier)) {
						return "The page already has that text. Please enter a different value.";
					}
					// The parent part is kept and only the last segment is replaced; a top-level
					// page has an empty parent, so the new text becomes the whole path.
					string pathParent = PathOfPageParent(path);
					string newPath = null;
					if (string.IsNullOrEmpty(pathParent)) {
						newPath = newIdentifier;
					} else {
						// E.g. path "Home | Reports" and text "Sales" give parent "Home" and new
						// path "Home | Sales".
						newPath = string.Format("{0} | {1}", pathParent, newIdentifier);
					}
					// The page's own name is passed so that its current entry is not counted as a
					// clash.
					if (DuplicatePagePathExists(nav, nav.GetAttribute("name"), newPath)) {
						return "A page with that text already exists.";
					}
					// CanMerge is false, so this rename is not merged into another logged change.
					nav.Transaction = new StudioTransaction() { Log = StudioLog.Application, Kind = LogTransactionKind.Rename, KindValue = newIdentifier, Page = true, CanMerge = false };
					nav.SetAttribute("path", newPath);
					// pathParent is reused to hold the old full path with a trailing pipe, e.g.
					// "Home|Reports|", so that only true descendants match and not a sibling like
					// "Home|Reports2".
					pathParent = NormalizePagePath(path, false);
					// Descendants follow the page directly, so the loop stops at the first sibling
					// whose path is outside the old subtree.
					nav.Select("following-sibling::a:page");
					while (nav.MoveNext()) {
						string normalizedPath = NormalizePagePath(nav.GetAttribute("path"), true);
						if (!normalizedPath.StartsWith(pathParent)) {
							break;
						}
						// The part after the old prefix is re-attached under the new path, e.g.
						// "Home|Reports|Daily" becomes "Home | Sales | Daily".
						nav.SetAttribute("path", string.Format("{0} | {1}", newPath, normalizedPath.Substring(pathParent.Length).Replace("|", " | ")));
					}
					nav.EndSelect();
				}
			} else {
				// changing the name of the page
				bool pageNameFound = false;
				// Every page is checked case-insensitively, the renamed page included, so a change
				// that differs only in letter case is also reported as taken.
				nav.Select("//a:page");
				while (nav.MoveNext()) {
					if (newIdentifier.Equals(nav.GetAttribute("name"), StringComparison.OrdinalIgnoreCase)) {
						pageNameFound = true;
					}
				}
				nav.EndSelect();
				if (pageNameFound) {
					return "That page name is already taken.";
				}
				// The name must also pass the navigator's identifier rules before it is written.
				if (!DataNavigator.IsValidIdentifier(newIdentifier)) {
					return "This is not a valid identifier for a page.";
				}
				nav.Transaction = new StudioTransaction() { Log = StudioLog.Application, Kind = LogTransactionKind.Update, Page = true };
				nav.SetAttribute("name", newIdentifier, "Name");
				// Resource URLs end with the page name, so the resource is flagged as moved after
				// a rename.
				Resource.WasMoved = true;
			}
			return null;
		}

		/// <summary>
		/// Collapses whitespace around pipes; with terminal false a trailing pipe is added so that
		/// prefix tests match whole segments only, e.g. " Home | Reports " becomes "Home|Reports|".
		/// </summary>
		public static string NormalizePagePath(string path, bool terminal) {
			path = PagePathSeparatorRegex.Replace(path.Trim(), "|");
			if (!terminal) {
				return path + "|";
			}
			return path;
		}

		/// <summary>
		/// Returns the trimmed last segment, e.g. "Home | Reports" gives "Reports"; a path without
		/// a pipe is returned as given.
		/// </summary>
		public static string PathOfPageWithoutParent(string path) {
			int index = path.LastIndexOf('|');
			if (index >= 0) {
				return path.Substring(index + 1).Trim();
			}
			return path;
		}

		/// <summary>
		/// Returns everything before the last pipe, trimmed, e.g. "Home | Reports | Daily" gives
		/// "Home | Reports"; a single-segment path gives an empty string.
		/// </summary>
		private string PathOfPageParent(string path) {
			int index = path.LastIndexOf('|');
			if (index >= 0) {
				return path.Substring(0, index).Trim();
			}
			return string.Empty;
		}

		/// <summary>
		/// Reports whether a page other than pageName already uses newPath; passing an empty name
		/// excludes no page.
		/// </summary>
		private bool DuplicatePagePathExists(DataNavigator nav, string pageName, string newPath) {
			bool duplicateExists = false;
			// The XPath only prefilters candidates: pages whose raw path has the same length, plus
			// any path containing '^', whose cleaned form can be shorter than the raw one.
			nav.Select(string.Format("/a:application/a:pages/a:page[string-length(@path)={0} or contains(@path,'^')]", newPath.Length));
			while (nav.MoveNext()) {
			    // The real comparison ignores case and the ^word^ markers, and skips the page
			    // being checked.
			    if (PagesHaveSamePath(nav.GetAttribute("path"), newPath) && pageName != nav.GetAttribute("name")) {
					duplicateExists = true;
				    break;
				}
			}
			nav.EndSelect();
			return duplicateExists;
		}

		/// <summary>
		/// Both paths have their marked segments reduced to the inner text before a
		/// case-insensitive comparison.
		/// </summary>
		private bool PagesHaveSamePath(string path1, string path2) {
			return PagePathCleanupRegex.Replace(path1, "$1").Equals(PagePathCleanupRegex.Replace(path2, "$1"), StringComparison.InvariantCultureIgnoreCase);
		}

		/// <summary>
		/// Copies the specified items (one or more) to a specified target position within the current project.
		/// </summary>
		[Rule("copy")]
		public void copyImplementation(PagesModel target) {
	
			// Copy places duplicates of the dropped pages as children at the end of the target's
			// subtree.
			DropNodes(target, PageDropAction.Copy);
		}

		/// <summary>
		/// Accepts a request to move up the specified page. The position of the page is not changed.
		/// </summary>
		[Rule("moveUp")]
		public void moveUpImplementation(PagesModel instance) {
			FieldValue[] pageIdentifier = Resource["Pages"];
		}

		/// <summary>
		/// Inserts the specified item into the current project.
		/// </summary>
		[Rule("Insert")]
		public void InsertImplementation(PagesModel page) {
	
			// Inserting a page goes through the same steps as the createPage rule.
			createPageImplementation(page);
		}


		/// <summary>
		/// Moves the specified items (one or more) to a specified target position within the current project.
		/// </summary>
		[Rule("before")]
		public void beforeImplementation(PagesModel target) {
	
			// Before places the dropped pages in front of the target, as its siblings in the menu.
			DropNodes(target, PageDropAction.Before);
		}

		/// <summary>
		/// Removes the specified items (one or more) from the current project.
		/// </summary>
		[Rule("remove")]
		public void removeImplementation(PagesModel instance) {
			// Each item of the data parameter is a link object whose _links.self.href names a page
			// to remove.
			JArray data = ReadGenericDataParameter();
			FieldValue[] pageIdentifier = Resource["Pages"];
			HashSet<string> refreshParent = new HashSet<string>();
			HashSet<string> remove = new HashSet<string>();
			// The navigator starts on the pages element, so page lookups below are relative to it.
			PageNavigator nav = new PageNavigator("/a:application/a:pages");
			nav.Run(() => {
				foreach (JToken link in data) {
					string uri = Convert.ToString(link.SelectToken("_links.self.href"));
					// The page name is the last URL segment after /pages/root/ and at least one
					// more segment.
					Match exp = Regex.Match(uri, @"/pages/root/.+/(?'PageName'.+)$");
					if (exp.Success) {
						string pageName = exp.Groups["PageName"].Value;
						List<string> deletedPages = new List<string>();
						// The page and the descendants that follow it are collected first and
						// deleted in a second pass, so the sibling walk runs over an unchanged
						// list.
						if (nav.SelectAndMoveNext("a:page[@name='{0}']", pageName)) {
							deletedPages.Add(pageName);
							string path = nav.GetAttribute("path");
							// A page without a path is not in the menu and has no menu children,
							// so only the page itself is removed.
							if (!string.IsNullOrEmpty(path)) {
								string prefix = NormalizePagePath(path, false);
								nav.Select("following-sibling::a:page");
								while (nav.MoveNext()) {
									string siblingPath = nav.GetAttribute("path");
									// The walk stops at the first following page that is outside
									// the menu or outside the subtree.
									if (string.IsNullOrEmpty(siblingPath)) {
										break;
									}
									siblingPath = NormalizePagePath(siblingPath, true);
									if (!siblingPath.StartsWith(prefix)) {
										break;
									}
									deletedPages.Add(nav.GetAttribute("name"));
								}
								nav.EndSelect();
							}
						}
						// Closes the page selection opened by SelectAndMoveNext, whether or not
						// the page was found.
						nav.EndSelect();
						if (deletedPages.Count > 0) {
							// Each collected page is found again by name from the pages element
							// and deleted.
							foreach (string deletedPageName in deletedPages) {
								if (nav.SelectAndMoveNext("a:page[@name='{0}']", deletedPageName)) {
									nav.Delete();
								}
								nav.EndSelect();
							}
							// Removing the page the client is viewing marks the resource as moved.
							if (uri == Resource.SelfUrl) {
								Resource.WasMoved = true;
							}
							// A delete transaction is recorded with the first page of the removed
							// group as its target.
							nav.Transaction = new StudioTransaction() { Log = StudioLog.Application, Kind = LogTransactionKind.Delete, Page = true };
							nav.Transaction.Target["page"] = pageName;
							// A top-level node (parent segment "parent") is dropped from the
							// client tree; deeper nodes make the client refresh their parent.
							if (uri.EndsWith("/pages/root/parent/" + pageName)) {
								remove.Add(uri);
							} else {
								refreshParent.Add(uri);
							}
						}
					}
				}
			});
			// The client refreshes the current view plus the collected parents and removes the
			// collected top-level nodes.
			RESTfulResult = new {
				refreshSelf = true,
				refreshParent = refreshParent,
				remove = remove
			};
		}

		/// <summary>
		/// Excludes the specified page from the menu.
		/// </summary>
		[Rule("excludeFromMenu")]
		public void excludeFromMenuImplementation(PagesModel page) {
	
			// Excluding clears the path of the page and its menu children.
			ShowInMenu(page, false);
		}

		/// <summary>
		/// Applies menu inclusion or exclusion to one page, falling back to page.Name when the
		/// request carries no Pages identifier, as happens when called right after page creation.
		/// </summary>
		protected void ShowInMenu(PagesModel page, bool show) {
			FieldValue[] pageIdentifier = Resource["Pages"];
			if (pageIdentifier == null) {
				pageIdentifier = new FieldValue[] { new FieldValue("Pages", page.Name) };
			}
			PageNavigator pageNav = new PageNavigator("/a:application/a:pages/a:page", pageIdentifier, "[@name='{0}']");
			pageNav.Run(() => {
				// DoShowInMenu takes the opposite flag, "exclude", so show is inverted here.
				DoShowInMenu(pageNav, page, !show);
			});
		}

		/// <summary>
		/// Clears or sets the path of the page and its menu children, then moves each of them to
		/// the end of the pages element and renumbers the page indexes.
		/// </summary>
		protected void DoShowInMenu(DataNavigator nav, PagesModel page, bool excludeFromMenu) {
			// The transaction records a configure change whose type attribute is "Exclude" or
			// "Include".
			nav.Transaction = new StudioTransaction() {
				Log = StudioLog.Application,
				Kind = LogTransactionKind.Configure,
				Page = true,
				KindAttributeName = "type",
				KindAttributeValue = (excludeFromMenu ? "Exclude" : "Include")
			};
			// Without a Pages identifier the page comes from creation, so its name is logged as
			// the target.
			if (Resource["Pages"] == null && !string.IsNullOrEmpty(_targetPage)) {
				nav.Transaction.Target["page"] = _targetPage;
			}
			// The list starts with the selected page; its menu children are added only when it
			// already has a path.
			List<string> pageList = new List<string>(new string[] { page.Name });
			string path = nav.GetAttribute("path");
			if (!string.IsNullOrEmpty(path)) {
				// collect the child pages
				string prefix = NormalizePagePath(path, false);
				// Children follow the page directly; the loop ends at the first sibling outside
				// "path|".
				nav.Select("following-sibling::a:page");
				while (nav.MoveNext()) {
					string siblingPath = NormalizePagePath(nav.GetAttribute("path"), true);
					if (!siblingPath.StartsWith(prefix)) {
						break;
					}
					pageList.Add(nav.GetAttribute("name"));
				}
				nav.EndSelect();
			}
			// Each page is looked up from the parent pages element, since the current node changes
			// during the loop.
			if (nav.SelectAndMoveNext("parent::a:pages")) {
				foreach (string siblingPage in pageList) {
					string xmlNode = null;
					if (nav.SelectAndMoveNext("a:page[@name='{0}']", siblingPage)) {
						if (excludeFromMenu) {
							// remove node from the menu
							nav.SetAttribute("path", null);
						} else {
							// add node to the menu, possibly as a sub-node
							string pathValue = (string.IsNullOrEmpty(path) ? path : PathOfPageWithoutParent(path));
							if (string.IsNullOrEmpty(pathValue)) {
								pathValue = nav.GetAttribute("title");
								if (string.IsNullOrEmpty(pathValue)) {
									pathValue = nav.GetAttribute("name");
								}
							}
							pathValue = UniquePagePath(nav, nav.GetAttribute("name"), pathValue);
							nav.SetAttribute("path", pathValue);
						}
						// The node is copied, deleted and appended again, so every processed page
						// ends up at the end of the pages element in the order of pageList.
						xmlNode = nav.OuterXml;
						nav.Delete();
					}
					nav.EndSelect();
					if (!string.IsNullOrEmpty(xmlNode)) {
						nav.Append(xmlNode);
					}
				}
				// With a null name, renumbering starts from the first page of the document.
				ReIndexPages(nav, null);
				nav.EndSelect();
			}
		}

		/// <summary>
		/// Deletes the specified page from the application (based on this instance content).
		/// </summary>
		[Rule("Delete")]
		public void DeleteImplementation(PagesModel instance) {
			//
			// Prevent execution of the core delete logic and let custom implementation run RESTful remove
			//
			PreventDefault();
			// The current page's own link becomes the data parameter, so removeImplementation
			// deletes it and its menu children.
			UseSelfAsGenericDataParameter();
			removeImplementation(instance);
		}

		/// <summary>
		/// Move the specified items (one or more) to a specified target position within the current project.
		/// </summary>
		[Rule("move")]
		public void moveImplementation(PagesModel target) {
	
			// Move places the dropped pages as children at the end of the target's subtree and
			// deletes the originals.
			DropNodes(target, PageDropAction.Move);
		}

		/// <summary>
		/// Reads the dropped links, runs the drop against the target page named by the Pages
		/// identifier, and reports success when at least one node was selected.
		/// </summary>
		public void DropNodes(PagesModel target, PageDropAction action) {
			JArray data = ReadGenericDataParameter();
			FieldValue[] pageIdentifier = Resource["Pages"];
			HashSet<string> refreshChildren = new HashSet<string>();
			HashSet<string> refreshParent = new HashSet<string>();
			HashSet<string> refreshSelf = new HashSet<string>();
			HashSet<string> selectIdentifiers = new HashSet<string>();
			HashSet<string> remove = new HashSet<string>();
			// The navigator is positioned on the target page before DropNodes runs.
			PageNavigator pageNav = new PageNavigator("/a:application/a:pages/a:page", pageIdentifier, "[@name='{0}']");
			pageNav.Run(() => {
				DropNodes(pageNav, target, action, pageIdentifier, data, selectIdentifiers, refreshParent, refreshChildren, refreshSelf, remove);
			});
			RESTfulResult = new {
				success = (selectIdentifiers.Count > 0),
				refreshChildren = refreshChildren,
				refreshParent = refreshParent,
				refreshSelf = refreshSelf,
				remove = remove,
				selectIdentifiers = selectIdentifiers
			};
		}

		/// <summary>
		/// Handles each dropped link: page links are copied or moved relative to the target page,
		/// while controller, view and user-control links configure the target page's content.
		/// </summary>
		public void DropNodes(PageNavigator nav, PagesModel target, PageDropAction action, FieldValue[] pageIdentifier, JArray data, HashSet<string> selectIdentifiers, HashSet<string> refreshParent, HashSet<string> refreshChildren, HashSet<string> refreshSelf, HashSet<string> remove) {
			string selfUrl = Resource.SelfUrl;
			// The target's own path decides where the dropped pages go in the menu.
			string targetPath = nav.GetAttribute("path");
			string targetPathNormalized = (string.IsNullOrEmpty(targetPath) ? string.Empty : NormalizePagePath(targetPath, false));
			// A root target is one that is not in the menu.
			bool targetRoot = string.IsNullOrEmpty(targetPathNormalized);
			// A normalized path keeps a trailing pipe, so a top-level target such as "Home|"
			// splits into 2 parts.
			bool targetTopLevel = (targetRoot || targetPathNormalized.Split('|').Length == 2);
			foreach (JToken link in data) {
				string uri = Convert.ToString(link.SelectToken("_links.self.href"));
				// Only page URLs ending in /parent/<name> are page drops; other URLs are tried
				// below as controller, view or user-control links.
				Match exp = Regex.Match(uri, @"/pages/.+?/parent/(?'Page'[^/]+?)$");
				if (exp.Success) {
					string pageName = exp.Groups["Page"].Value;
					string path = null;
					if (nav.SelectAndMoveNext("//a:page[@name='{0}']", pageName)) {
						path = nav.GetAttribute("path");
					}
					nav.EndSelect();
					// sourceRoot means the dropped page is not in the menu.
					bool sourceRoot = string.IsNullOrEmpty(path);
					// The drop goes ahead only when the source is not the current resource or one
					// of its ancestors (the added '/' keeps ".../Home" from matching ".../Home2"),
					// when the source is in the menu unless it is dropped Before a top-level or
					// root target, and when the target is in the menu unless the action is Before.
					if (!(string.Concat(selfUrl, '/').StartsWith(string.Concat(uri, '/'))) && (!sourceRoot || action == PageDropAction.Before && targetTopLevel == true) && (!targetRoot || action == PageDropAction.Before)) {
						// collect references to pages that will be dropped
						List<string> pageList = new List<string>();
						// pathList maps each dropped page name to its path relative to the
						// source's parent, written with " | ".
						SortedDictionary<string, string> pathList = new SortedDictionary<string, string>();
						// The SortedDictionary orders its keys by name, so document order is kept
						// separately here.
						List<string> pathListOrder = new List<string>();
						if (nav.SelectAndMoveNext("//a:page[@name='{0}']", pageName)) {
							pageList.Add(nav.GetAttribute("name"));
							if (!sourceRoot) {
								path = NormalizePagePath(path, true);
								// When the target lies inside the source's own subtree, only the
								// source page itself is dropped, without its children.
								if (!targetPathNormalized.StartsWith(path + "|")) {
									pathList.Add(pageName, PathOfPageWithoutParent(path));
									pathListOrder.Add(pageName);
									// prefix is the source's parent path, e.g. "Home" for
									// "Home|Reports"; path gets a trailing pipe so that only
									// descendants match.
									string prefix = PathOfPageParent(path);
									path = path + "|";
									nav.Select("following-sibling::a:page");
									while (nav.MoveNext()) {
										string siblingPath = nav.GetAttribute("path");
										if (!string.IsNullOrEmpty(siblingPath)) {
											siblingPath = NormalizePagePath(siblingPath, true);
											if (!siblingPath.StartsWith(path)) {
												break;
											}
											// The parent prefix is cut off, e.g.
											// "Home|Reports|Daily" becomes "Reports|Daily" and
											// then "Reports | Daily"; for a top-level source the
											// prefix is empty and the whole path stays.
											string siblingPathRight = siblingPath.Substring(prefix.Length);
											if (siblingPathRight.StartsWith("|")) {
												siblingPathRight = siblingPathRight.Substring(1);
											}
											string siblingName = nav.GetAttribute("name");
											// Siblings without a path are skipped without ending
											// the walk.
											pathList.Add(siblingName, siblingPathRight.Replace("|", " | "));
											pathListOrder.Add(siblingName);
											pageList.Add(siblingName);
										}
									}
									nav.EndSelect();
								}
							}
						}
						nav.EndSelect();
						if (pageList.Count > 0) {
							// Originals for Move and Before are kept as node clones and deleted
							// only after every copy is in place.
							List<XPathNavigator> pageListToDelete = new List<XPathNavigator>();
							string firstCopiedPageName = pageList[0];
							string lastCopiedPageName = firstCopiedPageName;
							// Source paths are made unique under the target (under its parent for
							// Before) before anything is inserted. For Copy, no page is excluded
							// from the check, so even the page's own path counts as a clash.
							EnsureThatThereAreNoDuplicates(nav, (action == PageDropAction.Before && !targetRoot ? PathOfPageParent(targetPath) : targetPath), pathList, pathListOrder, action == PageDropAction.Copy);
							// Before inserts in front of the target itself; Move and Copy insert
							// after the last page of the target's subtree that is not itself being
							// dropped.
							string insertAfter = (action == PageDropAction.Before ? nav.GetAttribute("name") : FindLastChildOfPage(nav, pageList));
							int copyCount = 1;
							// Pages are handled last to first: each is inserted after the same
							// anchor, or before the page inserted just before it, so the original
							// order comes out, e.g. A,B,C after X gives X,A,B,C.
							for (int index = pageList.Count - 1; index >= 0; index--) {
								string pageNameToCopy = pageList[index];
								string newPageName = pageNameToCopy;
								string newPageTitle = null;
								string xml = null;
								if (nav.SelectAndMoveNext("//a:page[@name='{0}']", pageNameToCopy)) {
									xml = nav.OuterXml;
									newPageTitle = nav.GetAttribute("title");
									if (action == PageDropAction.Move || action == PageDropAction.Before) {
										// remember to delete the original node at the end of the operation
										nav.SetAttribute("name", string.Empty);
										// A clone of the navigator's current node is kept so the
										// original can still be deleted once its name is cleared.
										pageListToDelete.Add(nav.Iterator.Current.Clone());
									}
								}
								nav.EndSelect();
								// Nothing is inserted when the page was not found.
								if (!string.IsNullOrWhiteSpace(xml)) {
									if (action == PageDropAction.Copy) {
										Match m;
										while (true) {
											// A trailing _number is stripped and copyCount is
											// appended until the name is unused, e.g. "Orders_2"
											// is tried as "Orders_1", then "Orders_2", and so on;
											// copyCount is not reset between pages.
											m = Regex.Match(newPageName, @"^((.+?)_)\d+$");
											if (m.Success) {
												newPageName = m.Groups[2].Value;
											}
											newPageName = string.Format("{0}_{1}", newPageName, copyCount);
											bool pageExists = nav.SelectAndMoveNext("//a:page[@name='{0}']", newPageName);
											nav.EndSelect();
											if (!pageExists) {
												break;
											}
											copyCount++;
										}
										// Index 0 is the dropped page itself, whose new name is
										// selected on the client afterwards.
										if (index == 0) {
											lastCopiedPageName = newPageName;
										}
									}
									string newPath = null;
									// Pages without a collected relative path fall back to their
									// title, then their name, as the menu text.
									if (pathList.ContainsKey(pageNameToCopy)) {
										newPath = pathList[pageNameToCopy];
									}
									if (string.IsNullOrEmpty(newPath)) {
										newPath = newPageTitle;
										if (string.IsNullOrEmpty(newPath)) {
											newPath = pageNameToCopy;
										}
									}
									// For Before the new path sits under the target's parent, e.g.
									// target "Home | Reports" and text "Sales" give "Home |
									// Sales"; otherwise it sits under the target, giving "Home |
									// Reports | Sales".
									if (!string.IsNullOrEmpty(targetPath)) {
										if (action == PageDropAction.Before) {
											string pathValue = PathOfPageParent(targetPath);
											if (!string.IsNullOrEmpty(pathValue)) {
												pathValue = pathValue + " | ";
											}
											newPath = pathValue + newPath;
										} else {
											newPath = string.Format("{0} | {1}", targetPath, newPath);
										}
									}
									if (action == PageDropAction.Before) {
										// After InsertBefore, the node just in front of the anchor
										// is the new copy, so it is renamed and given its path
										// there.
										if (nav.SelectAndMoveNext("//a:page[@name='{0}']", insertAfter)) {
											nav.InsertBefore(xml);
											// The first preceding sibling is the node just
											// inserted.
											nav.SelectAndMoveNext("preceding-sibling::a:page[1]");
											nav.SetAttribute("name", newPageName);
											if (!sourceRoot) {
												nav.SetAttribute("path", newPath);
											}
											nav.EndSelect();
											// The next page, which comes earlier in the list, is
											// inserted in front of this one.
											insertAfter = newPageName;
										}
										nav.EndSelect();
									} else {
										// InsertAfter puts the copy directly after the anchor,
										// where the first following sibling is the new node.
										if (nav.SelectAndMoveNext("//a:page[@name='{0}']", insertAfter)) {
											nav.InsertAfter(xml);
											nav.SelectAndMoveNext("following-sibling::a:page");
											nav.SetAttribute("name", newPageName);
											if (!string.IsNullOrEmpty(targetPath)) {
												nav.SetAttribute("path", newPath);
											}
											nav.EndSelect();
										}
										nav.EndSelect();
									}
								}
							}
							// Originals are removed only now, after every copy has been inserted
							// next to its anchor.
							foreach (XPathNavigator node in pageListToDelete) {
								node.DeleteSelf();
							}
							// The logged kind is MoveBefore for Move, CopyBefore for Before and
							// CopyAfter for Copy, with the dropped page named in the path.
							nav.Transaction = new StudioTransaction() { Log = StudioLog.Application, Kind = (action == PageDropAction.Move ? LogTransactionKind.MoveBefore : (action == PageDropAction.Before ? LogTransactionKind.CopyBefore : LogTransactionKind.CopyAfter)), KindPathName = "page", KindPathValue = pageName, Page = true };
							// For Before the current node's parent is refreshed; a source whose
							// normalized path is a single segment plus pipe, e.g. "Home|", is
							// removed from the client tree, and any other source has its parent
							// refreshed.
							if (action == PageDropAction.Before) {
								refreshParent.Add(Resource.SelfUrl);
								if (!sourceRoot && path.Split('|').Length == 2) {
									remove.Add(uri);
								} else {
									refreshParent.Add(uri);
								}
							} else {
								// Move and Copy refresh the target's children; after a Move the
								// source node's parent is refreshed or the node is removed,
								// depending on whether its relative path has a pipe.
								refreshChildren.Add(Resource.SelfUrl);
								if (action == PageDropAction.Move) {
									string newPath = null;
									if (pathList.TryGetValue(firstCopiedPageName, out newPath)) {
										if (newPath.Contains("|")) {
											refreshParent.Add(uri);
										} else {
											remove.Add(uri);
										}
									}
								}
							}
							// The client selects the dropped page, or its new name for Copy.
							selectIdentifiers.Add(lastCopiedPageName);
							// Indexes are renumbered from the first dropped page's name onward.
							ReIndexPages(nav, firstCopiedPageName);
						}
					}
				} else {
					// A controller view dropped on a page makes it a Data page showing that view.
					exp = Regex.Match(uri, @"/controllers/(?'Controller'.+?)/views/(?'View'.+?)$");
					if (exp.Success) {
						string controller = exp.Groups["Controller"].Value;
						string view = exp.Groups["View"].Value;
						ControllersModel currentController = ControllersBusinessRules.AllControllers().Find((ControllersModel c) => c.Name == controller);
						if (currentController != null) {
							// A page without a type is taken as a Data page.
							if (target.Type == null) {
								// when the content type is not specified, assume "Data" which is the common scenario
								target.Type = "Data";
							}
							// Pages of another type are rejected with a 400 error.
							if (target.Type != "Data") {
								RESTfulResource.ThrowError(400, true, "invalid_argument", "The page '{0}' cannot be configured as 'Data' page.", target.Name);
							} else if (target.Controller != controller || target.View != view) {
								target.Controller = controller;
								target.View = view;
								UpdateImplementation(target);
								refreshParent.Add(Resource.SelfUrl);
								selectIdentifiers.Add(target.Name);
							}
						}
					} else {
						// A controller dropped without a view makes the page a Data page showing
						// the controller's first view.
						exp = Regex.Match(uri, @"/controllers/(?'Controller'.+?)$");
						if (exp.Success) {
							string controller = exp.Groups["Controller"].Value;
							ControllersModel currentController = ControllersBusinessRules.AllControllers().Find((ControllersModel c) => c.Name == controller);
							if (currentController != null) {
								if (target.Type == null) {
									// when the content type is not specified, assume "Data" which is the common scenario
									target.Type = "Data";
								}
								if (target.Type != "Data") {
									RESTfulResource.ThrowError(400, true, "invalid_argument", "The page '{0}' cannot be configured as 'Data' page.", target.Name);
								} else if (target.Controller != controller) {
									// Any existing view is cleared, since it belongs to the
									// previous controller.
									if (!string.IsNullOrEmpty(target.View)) {
										target.View = null;
									}
									// The first c:view of the controller is used as the view when
									// one exists.
									ControllerNavigator nav2 = new ControllerNavigator(".", new FieldValue[] { new FieldValue("Controller", controller) });
									if (nav2.SelectAndMoveNext("//c:view")) {
										target.View = nav2.GetAttribute("id");
									}
									nav2.EndSelect();
									target.Controller = controller;
									UpdateImplementation(target);
									refreshParent.Add(Resource.SelfUrl);
									selectIdentifiers.Add(target.Name);
								}
							}
						} else {
							// A user control dropped on a page makes it a Snippet page, defaulting
							// an empty type to Snippet and rejecting other types.
							exp = Regex.Match(uri, @"/user-controls/(?'Snippet'.+?)$");
							if (exp.Success) {
								string snippet = exp.Groups["Snippet"].Value;
								UserControlsModel currentSnippet = UserControlsBusinessRules.AllUserControls().Find((UserControlsModel c) => c.Name == snippet);
								if (currentSnippet != null) {
									if (target.Type == null) {
										// when the content type is not specified, assume "Snippet"
										target.Type = "Snippet";
									}
									if (target.Type != "Snippet") {
										RESTfulResource.ThrowError(400, true, "invalid_argument", "The page '{0}' cannot be configured as 'Snippet' page.", target.Name);
									} else if (target.Snippet != snippet) {
										target.Snippet = snippet;
										UpdateImplementation(target);
										refreshParent.Add(Resource.SelfUrl);
										selectIdentifiers.Add(target.Name);
									}
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Renumbers the index attribute from the named page through the last page, in steps of 10.
		/// </summary>
		private void ReIndexPages(DataNavigator nav, string firstPageName) {
			// With no name given, renumbering starts at the first page of the document.
			if (string.IsNullOrEmpty(firstPageName)) {
				if (nav.SelectAndMoveNext("//a:page")) {
					firstPageName = nav.GetAttribute("name");
				}
				nav.EndSelect();
			}
			if (nav.SelectAndMoveNext("//a:page[@name='{0}']", firstPageName)) {
				// A page with nothing before it starts at 1000; otherwise it gets the previous
				// page's index plus 10, e.g. 1040 gives 1050, 1060, 1070 for the pages after it.
				int index = 1000;
				// A previous page without an index attribute converts to 0, so numbering then
				// starts at 10.
				if (nav.SelectAndMoveNext("preceding-sibling::a:page[1]")) {
					index = Convert.ToInt32(nav.GetAttribute("index")) + 10;
				}
				nav.EndSelect();
				// re-index the page
				nav.SetAttribute("index", index);
				// re-index following siblings
				nav.Select("following-sibling::a:page");
				while (nav.MoveNext()) {
					index += 10;
					nav.SetAttribute("index", index);
				}
				nav.EndSelect();
			}
			nav.EndSelect();
		}

		/// <summary>
		/// Returns the name of the last page in the current page's subtree, skipping names listed
		/// in exceptions; the current page itself is returned when it has no other children.
		/// </summary>
		private string FindLastChildOfPage(DataNavigator nav, List<string> exceptions) {
			string lastChildPageName = nav.GetAttribute("name");
			// The trailing pipe keeps "Home|" from matching "Home2".
			string pathPrefix = NormalizePagePath(nav.GetAttribute("path"), false);
			nav.Select("following-sibling::a:page");
			while (nav.MoveNext()) {
				string path = nav.GetAttribute("path");
				// The subtree ends at the first page outside the menu or outside the prefix.
				if (string.IsNullOrEmpty(path) || !NormalizePagePath(path, true).StartsWith(pathPrefix)) {
					break;
				}
				string pageName = nav.GetAttribute("name");
				if (!exceptions.Contains(pageName)) {
					lastChildPageName = pageName;
				}
			}
			nav.EndSelect();
			return lastChildPageName;
		}

		/// <summary>
		/// Makes the first segment of each relative path unique under expectedParentPath and
		/// rewrites pathList with the result; deeper segments stay as they are.
		/// </summary>
		private void EnsureThatThereAreNoDuplicates(DataNavigator nav, string expectedParentPath, SortedDictionary<string, string> pathList, List<string> pathListOrder, bool ignoreSelf) {
			// Changes are gathered here and written back after the loop.
			SortedDictionary<string, string> changedPaths = new SortedDictionary<string, string>();
			// Caches the unique form of each breadcrumb, so pages of one subtree that share a
			// first segment get the same new value.
			SortedDictionary<string, string> calculatedPath = new SortedDictionary<string, string>();
			foreach (string pageName in pathListOrder) {
				// split path to segments and modify the first segment
				string[] pathSegments = pathList[pageName].Split(new string[] {" | " }, StringSplitOptions.RemoveEmptyEntries);
				string breadcrumb = pathSegments[0];
				// With a parent, the first segment is checked as a child of it, e.g. "Home |
				// Reports".
				if (!string.IsNullOrEmpty(expectedParentPath)) {
					breadcrumb = string.Format("{0} | {1}", expectedParentPath, breadcrumb);
				}
				// make unique path segment or reuse previously calculated value
				string uniquePath = null;
				if (!calculatedPath.TryGetValue(breadcrumb, out uniquePath)) {
					// With ignoreSelf the name is empty, so no page is excluded and even the
					// page's own current path counts as taken.
					uniquePath = UniquePagePath(nav, (ignoreSelf ? string.Empty : pageName), breadcrumb);
					calculatedPath.Add(breadcrumb, uniquePath);
				}
				// E.g. "Home | Reports" made into "Home | Reports 1" turns "Reports | Daily" into
				// "Reports 1 | Daily".
				if (breadcrumb != uniquePath) {
					// build the full path again and record it for later use
					StringBuilder pathValue = new StringBuilder(PathOfPageWithoutParent(uniquePath));
					// The remaining segments are appended unchanged.
					for (int index = 1; index < pathSegments.Length; index++) {
						pathValue.AppendFormat(" | {0}", pathSegments[index]);
					}
					changedPaths.Add(pageName, pathValue.ToString());
				}
			}
			// update original collection with unique path values
			foreach (string sourcePageName in changedPaths.Keys) {
				pathList[sourcePageName] = changedPaths[sourcePageName];
			}
		}

		/// <summary>
		/// Returns path unchanged when no other page uses it; otherwise appends the first free
		/// number, e.g. "Reports" gives "Reports 1", and "Reports 3" gives "Reports 4".
		/// </summary>
		private string UniquePagePath(DataNavigator nav, string name, string path) {
			if (DuplicatePagePathExists(nav, name, path)) {
				int index = 1;
				// A trailing whitespace-and-number is split off so that counting continues from it
				// instead of adding a second number.
				Match m = Regex.Match(path, @"^(.+?)\s+(\d+)$");
				if (m.Success) {
					// remove previous duplicate index
					path = m.Groups[1].Value;
					index = Convert.ToInt32(m.Groups[2].Value) + 1;
				}
				// The post-increment makes each retry try the next number.
				string newPath = string.Format("{0} {1}", path, index++);
				while (DuplicatePagePathExists(nav, name, newPath)) {
					newPath = string.Format("{0} {1}", path, index++);
				}
				return newPath;
			}
			return path;
		}

		/// <summary>
		/// Updates the currently selected record with the specified data.
		/// </summary>
		[Rule("Update")]
		public void UpdateImplementation(PagesModel page) {
			//
			// Prevent execution of the core update logic and let custom implementation do the posting
			//
			PreventDefault();
			// Update turns off the default handling and writes the changed page properties to the
			// page named by the Pages identifier.
			FieldValue[] pageIdentifier = Resource["Pages"];
			PageNavigator pageNav = new PageNavigator("/a:application/a:pages/a:page", pageIdentifier, "[@name='{0}']");
			 // The transaction is set before Run, since PersistModifiedProperties may change its
			 // kind or replace it.
			 pageNav.Transaction = new StudioTransaction() { Log = StudioLog.Application, Kind = LogTransactionKind.Update, Page = true };
			pageNav.Run(() => {
				PersistModifiedProperties(pageNav, page);
			});
		}

		/// <summary>
		/// When Type is modified, the page content is rebuilt for the new type; otherwise each
		/// modified field is written on its own.
		/// </summary>
		protected void PersistModifiedProperties(DataNavigator nav, PagesModel page) {
			// Set when the data view should open its form for editing.
			bool startInEditMode = false;
			if (page[PagesDataField.Type].Modified) {
				switch (page.Type) {
					case "Snippet":
						// A Snippet page needs a snippet name that matches an existing
						// a:userControl element.
						if (page[PagesDataField.Snippet].Modified && !string.IsNullOrEmpty(page.Snippet)) {
							string userControl = page.Snippet;
							bool found = nav.SelectAndMoveNext("/a:application/a:userControls/a:userControl[@name='{0}']", userControl);
							nav.EndSelect();
							if (!found) {
								RESTfulResource.ThrowError(400, true, "invalid_argument", "Unknown '{0}' snippet (user control) is specified.", userControl);
							}
							// An existing first container is reused for the control.
							string containerId = null;
							if (nav.SelectAndMoveNext("a:containers/a:container")) {
								containerId = nav.GetAttribute("id");
							}
							nav.EndSelect();
							// A page that already has a control is refused.
							bool dataViewsExist = nav.SelectAndMoveNext("a:controls/a:control");
							nav.EndSelect();
							if (dataViewsExist) {
								RESTfulResource.ThrowError(400, true, "invalid_argument", "The page '{0}' cannot be configured as 'Snippet' page since it already has a 'control' element", page.Name);
							}
							nav.Transaction.Kind = LogTransactionKind.Copy;
							nav.Transaction.AddValue("userControl@name", userControl);
							// Without a container, one is created with id "c101" and flow NewRow.
							if (string.IsNullOrEmpty(containerId)) {
								nav.EnsureElement("containers");
								nav.SelectAndMoveNext("a:containers");
								nav.EnsureElement("container");
								nav.SelectAndMoveNext("a:container");
								containerId = "c101";
								nav.SetAttribute("id", containerId);
								nav.SetAttribute("flow", "NewRow");
								nav.EndSelect();
								nav.EndSelect();
							}
							// The control gets id "control1" and is tied to the container and the
							// user control name.
							nav.EnsureElement("controls");
							nav.SelectAndMoveNext("a:controls");
							nav.EnsureElement("control");
							nav.SelectAndMoveNext("a:control");
							nav.SetAttribute("id", "control1");
							nav.SetAttribute("container", containerId);
							nav.SetAttribute("name", userControl);
							nav.EndSelect();
							nav.EndSelect();
						} else {
							// Fail if user control is not specified
							RESTfulResource.ThrowError(400, true, "invalid_argument", "The 'template' parameter is expected.");
						}
						break;
					case "Content":
						// A Content page needs a template.
						if (page[PagesDataField.Template].Modified && !string.IsNullOrEmpty(page.Template)) {
							nav.SetAttribute("template", page.Template, "Template");
						} else {
							// Fail if template is not specified
							RESTfulResource.ThrowError(400, true, "invalid_argument", "The 'template' parameter is expected.");
						}
						break;
					case "Link":
						// A Link page needs a URL that no other page uses.
						if (page[PagesDataField.Url].Modified && !string.IsNullOrEmpty(page.Url)) {
							ValidatePageUrl(page.Name, page.Url);
							nav.SetAttribute("url", page.Url, "Url");
						} else {
							// Fail if url is not specified
							RESTfulResource.ThrowError(400, true, "invalid_argument", "The 'url' parameter is expected.");
						}
						break;
					// A menu item is stored as a page whose URL is about:blank, which AllPages
					// reads back as MenuItem.
					case "MenuItem":
						nav.SetAttribute("url", "about:blank", "Url");
						break;
					case "Data":
						// A Data page is built only when a controller is given; otherwise nothing
						// is changed.
						if (page[PagesDataField.Controller].Modified && !string.IsNullOrEmpty(page.Controller)) {
							string containerId = null;
							if (nav.SelectAndMoveNext("a:containers/a:container")) {
								containerId = nav.GetAttribute("id");
							}
							nav.EndSelect();
							// More than one existing data view is refused.
							nav.Select("a:dataViews/a:dataView");
							int viewCount = 0;
							while (nav.MoveNext()) {
								viewCount++;
							}
							nav.EndSelect();
							if (viewCount > 1) {
								RESTfulResource.ThrowError(400, true, "invalid_argument", "The page '{0}' cannot be configured as 'Data' page since it contains multiple 'dataView' element", page.Name);
							}
							// The transaction records a controller reference being copied.
							nav.Transaction.Kind = LogTransactionKind.CopyRef;
							nav.Transaction.KindAttributeName = "type";
							nav.Transaction.KindAttributeValue = "controller";
							nav.Transaction.AddValue("Controller", page.Controller);
							// A missing container is created as for snippets.
							if (string.IsNullOrEmpty(containerId)) {
								nav.EnsureElement("containers");
								nav.SelectAndMoveNext("a:containers");
								nav.EnsureElement("container");
								nav.SelectAndMoveNext("a:container");
								containerId = "c101";
								nav.SetAttribute("id", containerId);
								nav.SetAttribute("flow", "NewRow");
								nav.EndSelect();
								nav.EndSelect();
							}
							if (string.IsNullOrEmpty(page.View)) {
								// use the first view of the controller
								try {
									// When no view is given, the first view of the controller is
									// used; errors opening the controller are ignored and leave
									// the view empty.
									ControllerNavigator nav2 = new ControllerNavigator(".", new FieldValue[] { new FieldValue("Controller", page.Controller) });
									if (nav2.SelectAndMoveNext("//c:view")) {
										page.View = nav2.GetAttribute("id");
									}
									nav2.EndSelect();
								} catch (Exception) {
									// ignore
								}
							}
							// The first data view is reused or created; an empty id gets "view1".
							nav.EnsureElement("dataViews");
							nav.SelectAndMoveNext("a:dataViews");
							nav.EnsureElement("dataView");
							nav.SelectAndMoveNext("a:dataView");
							if (string.IsNullOrEmpty(nav.GetAttribute("id"))) {
								nav.SetAttribute("id", "view1");
							}
							string dataViewId = nav.GetAttribute("id");
							nav.SetAttribute("container", containerId);
							nav.SetAttribute("controller", page.Controller);
							nav.SetAttribute("view", page.View);
							// A page starts in edit mode when its controller has no c:command and
							// the view is a Form.
							bool hasView = !string.IsNullOrEmpty(page.View);
							if (hasView) {
								if (hasView) {
									try {
										ControllerNavigator nav2 = new ControllerNavigator(".", new FieldValue[] { new FieldValue("Controller", page.Controller) });
										if (!nav2.SelectAndMoveNext("//c:command")) {
											if (nav2.SelectAndMoveNext("//c:view[@id='{0}' and @type='Form']", page.View)) {
												startInEditMode = true;
											}
											nav2.EndSelect();
										}
										nav2.EndSelect();
									} catch (Exception) {
										// ignore
									}
									// Edit mode starts with the Edit command and hides the action
									// buttons.
									if (startInEditMode) {
										nav.SetAttribute("startCommandName", "Edit");
										nav.SetAttribute("showActionButtons", "None");
									}
								}
							}
							nav.EndSelect();
							nav.EndSelect();
							// When a view is known, the transaction is replaced by an update of
							// that data view.
							if (hasView) {
								// single data view, modify it
	                            nav.Transaction = new StudioTransaction() { Log = StudioLog.Application, Kind = LogTransactionKind.Update, Page = true, DataView = true };
	                            nav.Transaction.Target["dataView"] = dataViewId;
								nav.Transaction.AddValue("View", page.View);
								if (startInEditMode) {
									nav.Transaction.AddValue("StartCommandName", "Edit");
									nav.Transaction.AddValue("ShowActionButtons", "None");
								}
							}
						}
						break;
				}
			} else {
				// Field-by-field update: only the fields marked as modified are written.
				if (page[PagesDataField.Title].Modified) {
					nav.SetAttribute("title", page.Title, "Title");
				}
				if (page[PagesDataField.Description].Modified) {
					nav.SetAttribute("description", page.Description, "Description");
				}
				if (page[PagesDataField.About].Modified) {
					nav.SetElement("about", page.About, "About");
				}
				if (page[PagesDataField.Roles].Modified) {
					nav.SetAttribute("roles", page.Roles, "Roles");
				}
				if (page[PagesDataField.Generate].Modified) {
					nav.SetAttribute("generate", page.Generate, "Generate");
				}
				// Unlike the Link case, an empty URL is ignored here instead of being rejected.
				if (page[PagesDataField.Url].Modified && !string.IsNullOrEmpty(page.Url)) {
					ValidatePageUrl(page.Name, page.Url);
					nav.SetAttribute("url", page.Url, "Url");
				}
				if (page[PagesDataField.Template].Modified && !string.IsNullOrEmpty(page.Template)) {
					nav.SetAttribute("template", page.Template, "Template");
				}
				// A blank controller is rejected; a valid one is written only when the page has a
				// data view.
				if (page[PagesDataField.Controller].Modified) {
					if (string.IsNullOrEmpty(page.Controller)) {
						RESTfulResource.ThrowError(400, true, "invalid_argument", "The 'controller' of the 'Data' page cannot be blank.");
					}
					// SelectAndMoveToDataView moves to the page's data view when one exists;
					// EndSelect is called in both cases.
					if (nav.SelectAndMoveToDataView()) {
						nav.SetAttribute("controller", page.Controller, "Controller");
					}
					nav.EndSelect();
				}
				if (page[PagesDataField.View].Modified) {
					if (nav.SelectAndMoveToDataView()) {
						nav.SetAttribute("view", page.View, "View");
					}
					nav.EndSelect();
				}
				// Renaming the data view must give a valid identifier and is logged as a rename
				// that is not merged.
				if (page[PagesDataField.DataViewId].Modified) {
					if (!DataNavigator.IsValidIdentifier(page.DataViewId)) {
						RESTfulResource.ThrowError(400, true, "invalid_argument", "Specify a valid 'DataView' instance identifier.");
					}
					nav.Transaction.Kind = LogTransactionKind.Rename;
					nav.Transaction.CanMerge = false;
					nav.Transaction.KindValue = page.DataViewId;
					if (nav.SelectAndMoveToDataView()) {
						nav.SetAttribute("id", page.DataViewId);
					}
					nav.EndSelect();
				}
				if (page[PagesDataField.Snippet].Modified) {
					if (nav.SelectAndMoveToSnippet()) {
						nav.SetAttribute("name", page.Snippet, "UserControl");
					}
					nav.EndSelect();
				}
				if (page[PagesDataField.StartCommand].Modified) {
					if (nav.SelectAndMoveToDataView()) {
						nav.SetAttribute("startCommandName", page.StartCommand, "StartCommandName");
					}
					nav.EndSelect();
				}
				if (page[PagesDataField.StartArgument].Modified) {
					if (nav.SelectAndMoveToDataView()) {
						nav.SetAttribute("startCommandArgument", page.StartArgument, "StartCommandArgument");
					}
					nav.EndSelect();
				}
				if (page[PagesDataField.ShowActionButtons].Modified) {
					if (nav.SelectAndMoveToDataView()) {
						nav.SetAttribute("showActionButtons", page.ShowActionButtons, "ShowActionButtons");
					}
					nav.EndSelect();
				}
				if (page[PagesDataField.PageSize].Modified) {
					if (nav.SelectAndMoveToDataView()) {
						nav.SetAttribute("pageSize", page.PageSize.HasValue ? (object)page.PageSize.Value : null, "PageSize");
					}
					nav.EndSelect();
				}
				if (page[PagesDataField.MultiSelect].Modified) {
					if (nav.SelectAndMoveToDataView()) {
						nav.SetAttribute("multiSelect", page.MultiSelect, "MultiSelect");
					}
					nav.EndSelect();
				}
				// icon, layout and custom class share the customStyle attribute, so each change
				// merges one value into the existing attribute.
				if (page[PagesDataField.Icon].Modified) {
					nav.SetAttribute("customStyle", PageCustomStyleValues(nav.GetAttribute("customStyle"), "icon", page.Icon), "CustomStyle");
				}
				if (page[PagesDataField.Layout].Modified) {
					nav.SetAttribute("customStyle", PageCustomStyleValues(nav.GetAttribute("customStyle"), "layout", page.Layout), "CustomStyle");
				}
				if (page[PagesDataField.CustomCssClass].Modified) {
					nav.SetAttribute("customStyle", PageCustomStyleValues(nav.GetAttribute("customStyle"), "customCssClass", page.CustomCssClass), "CustomStyle");
				}
				if (page[PagesDataField.Offline].Modified) {
					nav.SetAttribute("offline", page.Offline.GetValueOrDefault() && page.Offline.HasValue ? "true" : null, "Offline");
				}
			}
		}

		/// <summary>
		/// Rejects a URL that another page already uses, ignoring case; about:blank and pages of
		/// the same name are excluded.
		/// </summary>
		public void ValidatePageUrl(string name, string url) {
			if (!string.IsNullOrEmpty(url)) {
				foreach (PagesModel page in AllPages()) {
					if (page.Name != name && !string.IsNullOrEmpty(page.Url) && page.Url != "about:blank" && page.Url.ToLower() == url.ToLower()) {
						RESTfulResource.ThrowError(400, true, "invalid_argument", "The page '{0}' has its URL set to '{1}'. Duplicate URLs are not allowed", page.Name, url);
					}
				}
			}
		}

		[Rule("GetData")]
		public void GetDataImplementation(ControllersModel instance) {
			// The data rows are the full page list from AllPages.
			ResultSetArray = AllPages();
		}

		/// <summary>
		/// Builds the page list from the document; GET requests reuse a list stored in
		/// HttpContext.Items, while other methods rebuild it, since they may change the document.
		/// </summary>
		public static List<PagesModel> AllPages() {
			List<PagesModel> result = null;
			if (RESTfulResource.Current.HttpMethod == "GET") {
				result = (List<PagesModel>)HttpContext.Current.Items["PagesBusinessRules_All"];
			}
			if (result != null) {
				return result;
			}
			// The list is built in document order.
			result = new List<PagesModel>();
			PageNavigator nav = new PageNavigator("/a:application/a:pages/a:page");
			// pathList maps each raw path seen so far to its page name, so a parent is found only
			// when it comes before its child in the document.
			SortedDictionary<string, string> pathList = new SortedDictionary<string, string>();
			// pathSize counts the menu children of each parent name.
			SortedDictionary<string, int> pathSize = new SortedDictionary<string, int>();
			while (nav.MoveNext()) {
				string name = nav.GetAttribute("name");
				string path = nav.GetAttribute("path");
				if (!string.IsNullOrEmpty(path)) {
					pathList[path] = name;
				}
				List<string> containers = new List<string>();
				List<string> dataViews = new List<string>();
				List<string> controls = new List<string>();
				string controller = null;
				string view = null;
				string dataViewId = null;
				string startCommand = null;
				string startArgument = null;
				string showActionButtons = null;
				int? pageSize = null;
				bool? multiSelect = false;
				// When a page has several data views, the last one sets these values.
				nav.Select("a:dataViews/a:dataView");
				while (nav.MoveNext()) {
					dataViews.Add(nav.GetAttribute("id"));
					controller = nav.GetAttribute("controller");
					view = nav.GetAttribute("view");
					dataViewId = nav.GetAttribute("id");
					startCommand = nav.GetAttribute("startCommandName");
					startArgument = nav.GetAttribute("startCommandArgument");
					showActionButtons = nav.GetAttribute("showActionButtons");
					string value = nav.GetAttribute("pageSize");
					if (!string.IsNullOrEmpty(value)) {
						pageSize = int.Parse(value);
					}
					multiSelect = nav.GetAttribute("multiSelect") == "true";
				}
				nav.EndSelect();
				nav.Select("a:controls/a:control");
				while (nav.MoveNext()) {
					controls.Add(nav.GetAttribute("name"));
				}
				nav.EndSelect();
				nav.Select("a:containers/a:container");
				while (nav.MoveNext()) {
					containers.Add(nav.GetAttribute("id"));
				}
				nav.EndSelect();
				// Type starts as Content and is refined below from the containers, data views,
				// controls and URL.
				PagesModel item = new PagesModel() {
					Name = name,
					Title = nav.GetAttribute("title"),
					Description = nav.GetAttribute("description"),
					UserPath = path,
					Style = nav.GetAttribute("style"),
					CustomStyle = nav.GetAttribute("customStyle"),
					Generate = nav.GetAttribute("generate", "Always"),
					Roles = nav.GetAttribute("roles"),
					Index = Convert.ToInt32(nav.GetAttribute("index", "0")),
					Type = "Content",
					Offline = (nav.GetAttribute("offline") == "true" ? true : false),
					Kiosk = (nav.GetAttribute("kiosk") == "true" ? true : false),
					Template = nav.GetAttribute("template"),
					HasContainers = false,
					HasDataViews = dataViews.Count > 0,
					HasControls = controls.Count > 0,
					Url = nav.GetAttribute("url"),
					About = nav.GetElement("a:about"),
					StartCommand = startCommand,
					StartArgument = startArgument,
					ShowActionButtons = showActionButtons,
					PageSize = pageSize,
					MultiSelect = multiSelect,
					Layout = "default"
				};
				// customStyle is split into icon, layout and custom class, replacing the defaults.
				string customStyle = nav.GetAttribute("customStyle");
				if (!string.IsNullOrEmpty(customStyle)) {
					Dictionary<string, string> css = PageCustomStyleValues(customStyle);
					item.Icon = css["icon"];
					item.CustomCssClass = css["customCssClass"];
					item.Layout = css["layout"];
				}
				if (!string.IsNullOrEmpty(path)) {
					// page is in the menu system
					Match m = Regex.Match(path, @"\s*\|\s*(?'Text'[^\|]+?)$");
					if (m.Success) {
						string parent;
						// The parent is found only when its raw path string matches exactly,
						// including the spacing.
						if (pathList.TryGetValue((path.Substring(0, m.Index)), out parent)) {
							// this is a second (or deeper) level node
							item.Parent = parent;
							item.Text = m.Groups["Text"].Value;
							int size;
							if (pathSize.TryGetValue(parent, out size)) {
								size++;
							} else {
								size = 1;
							}
							pathSize[parent] = size;
						}
					} else {
						// this is a top-level node
						item.Text = path;
					}
					// Path lists the names of the pages along the breadcrumb, e.g. "Home | Reports
					// | Daily" gives the names for "Home", "Home | Reports" and the page itself,
					// joined by "/".
					List<string> pathNames = new List<string>();
					string breadcrumb = string.Empty;
					// Breadcrumbs are rebuilt with " | ", so a prefix is found only when a page's
					// path is written that way.
					string[] hierarchy = Regex.Split(path, @"\s*\|\s*");
					foreach (string part in hierarchy) {
						if (!string.IsNullOrEmpty(breadcrumb)) {
							breadcrumb += " | ";
						}
						breadcrumb += part;
						string hierarchyPoint;
						if (pathList.TryGetValue(breadcrumb, out hierarchyPoint)) {
							pathNames.Add(hierarchyPoint);
						}
					}
					item.Path = string.Join("/", pathNames.ToArray());
				}
				// One container with one data view makes a Data page; a URL makes a Link or, for
				// about:blank, a MenuItem; no containers leaves Content only when a template is
				// set; controls make a Snippet; anything else has no type.
				if (containers.Count == 1 && dataViews.Count == 1) {
					item.Type = "Data";
					item.Controller = controller;
					item.View = view;
					item.DataViewId = dataViewId;
				} else if (!string.IsNullOrEmpty(item.Url)) {
					item.Type = (item.Url == "about:blank" ? "MenuItem" : "Link");
				} else if (containers.Count == 0) {
					if (string.IsNullOrEmpty(nav.GetAttribute("template"))) {
						item.Type = null;
					}
				} else if (controls.Count > 0) {
					item.Type = "Snippet";
					item.Snippet = string.Join(", ", controls);
				} else {
					item.Type = null;
				}
				// Several data views, or one data view plus one control, are reported as Custom,
				// overriding the choice above.
				if (dataViews.Count > 1 || (dataViews.Count == 1 && controls.Count == 1)) {
					item.Type = "Custom";
					item.HasContainers = containers.Count > 0;
				}
				// For the page the current location ends with, the view type is read from its
				// controller: the first view when no view is set, or the view with a matching id.
				if (RESTfulResource.Current.Location.EndsWith("/" + name)) {
					// this is the current page, summon extra information
					if (!string.IsNullOrEmpty(item.Controller)) {
						// ViewType stays "Unknown" when no view matches or the controller cannot
						// be read.
						item.ViewType = "Unknown";
						try {
							ControllerNavigator nav2 = new ControllerNavigator(".", new FieldValue[] { new FieldValue("Controller", item.Controller) });
							nav2.Select("//c:view");
							while (nav2.MoveNext()) {
								if (string.IsNullOrEmpty(item.View) || item.View == nav2.GetAttribute("id")) {
									item.ViewType = nav2.GetAttribute("type");
									break;
								}
							}
							nav2.EndSelect();
						} catch (Exception) {
							// ignore errors
						}
					}
				}
				result.Add(item);
			}
			// A second pass is needed because children can be counted only after every page has
			// been read.
			foreach (PagesModel item in result) {
				int size;
				if (!pathSize.TryGetValue(item.Name, out size)) {
					size = 0;
				}
				item.HasChildren = size > 0;
				if (!string.IsNullOrEmpty(item.UserPath)) {
					// Separators are shown as " / " in the user path, e.g. "Home | Reports"
					// becomes "Home / Reports".
					item.UserPath = Regex.Replace(item.UserPath, @"\s+\|\s+", " / ");
				}
			}
			// The list is cached only for GET, matching the lookup at the start.
			if (RESTfulResource.Current.HttpMethod == "GET") {
				HttpContext.Current.Items["PagesBusinessRules_All"] = result;
			}
			return result;
		}

		/// <summary>
		/// Splits customStyle on whitespace: "Wide" sets layout to wideContent, a material-x-y
		/// token becomes the icon, and the rest join into customCssClass, e.g. "Wide
		/// material-icon-home red big" gives wideContent, material-icon-home and "red big".
		/// </summary>
		public static Dictionary<string, string> PageCustomStyleValues(string customStyle) {
			Dictionary<string, string> result = new Dictionary<string, string>();
			result["layout"] = "default";
			result["icon"] = null;
			result["customCssClass"] = null;
			if (!string.IsNullOrEmpty(customStyle)) {
				List<string> ordinary = new List<string>();
				foreach (string s in Regex.Split(customStyle, @"\s+")) {
					if (s == "Wide") {
						result["layout"] = "wideContent";
					} else if (Regex.IsMatch(s, @"^material\-\w+\-.+$")) {
						result["icon"] = s;
					} else {
						ordinary.Add(s);
					}
				}
				if (ordinary.Count > 0) {
					result["customCssClass"] = string.Join(" ", ordinary);
				}
			}
			return result;
		}

		/// <summary>
		/// Replaces one of icon, layout or customCssClass and rebuilds the attribute, e.g. "Wide
		/// red" with icon "home" gives "material-icon-home Wide red"; null is returned when nothing
		/// remains.
		/// </summary>
		public static string PageCustomStyleValues(string customStyle, string name, string value) {
			Dictionary<string, string> values = PageCustomStyleValues(customStyle);
			values[name] = value;
			HashSet<string> set = new HashSet<string>();
			if (!string.IsNullOrEmpty(values["icon"])) {
				string s = values["icon"];
				// A bare icon name gets the material-icon- prefix.
				if (!Regex.IsMatch(s, "^material-icon-.+$")) {
					s = "material-icon-" + s;
				}
				set.Add(s);
			}
			values.Remove("icon");
			if (values["layout"] == "wideContent") {
				set.Add("Wide");
			}
			values.Remove("layout");
			// After icon and layout are removed, only customCssClass remains to be added.
			foreach (string v in values.Keys) {
				if (!string.IsNullOrEmpty(values[v])) {
					set.Add(values[v]);
				}
			}
			// An empty set gives null rather than an empty attribute.
			if (set.Count == 0) {
				return null;
			}
			return string.Join(" ", set);
		}

		[Rule("includeInMenu")]
		public void includeInMenuImplementation(PagesModel page) {
	
			// Including adds the page to the menu, with menu text taken from its path, title or
			// name.
			ShowInMenu(page, true);
		}

		[Rule("createPage")]
		public void createPageImplementation(PagesModel page) {
			// The default insert is replaced by CreatePage, run against the pages element.
			PreventDefault();
			HashSet<string> refreshChildren = new HashSet<string>();
			HashSet<string> refreshParent = new HashSet<string>();
			HashSet<string> selectIdentifiers = new HashSet<string>();
			PageNavigator pageNav = new PageNavigator("/a:application/a:pages");
			// The insert is logged with type "page".
			pageNav.Transaction = new StudioTransaction() { Log = StudioLog.Application, Kind = LogTransactionKind.Insert, KindAttributeName = "type", KindAttributeValue = "page", Page = true };
			pageNav.Run(() => {
				CreatePage(pageNav, page, selectIdentifiers, refreshParent, refreshChildren);
			});
			// A page created at the root is put in the menu through a separate navigator run,
			// using the name CreatePage stored.
			if (_includeInMenu) {
				includeInMenuImplementation(new PagesModel() { Name = _targetPage });
			}
			RESTfulResult = new {
				success = (selectIdentifiers.Count > 0),
				refreshChildren = refreshChildren,
				refreshParent = refreshParent,
				selectIdentifiers = selectIdentifiers
			};
		}

		public void CreatePage(PageNavigator nav, PagesModel page, HashSet<string> selectIdentifiers, HashSet<string> refreshParent, HashSet<string> refreshChildren) {
			string uri = Resource.SelfUrl;
			// A self URL ending in /pages/root/parent means the page is created at the top level;
			// otherwise page.Name is the parent page.
			bool createAtRoot = Regex.IsMatch(uri, @"/pages/root/parent$");
			// Only a root creation takes the requested name; a child page starts from "Page1".
			string generatedPageName = (createAtRoot ? page.Name : null);
			if (string.IsNullOrEmpty(generatedPageName)) {
				generatedPageName = "Page1";
			}
			string xml = string.Format("<page name=\"{0}\" xmlns=\"urn:schemas-velsalia-com:data-aquarium-application\"/>", generatedPageName);
			// The name is passed by reference, so it comes back changed when the navigator adjusts
			// it to be unique.
			xml = nav.EnsureUniqueIdentifier(xml, ref generatedPageName, "a:page/@name", "Page1");
			// The new page gets a readable title from its name and roles "*".
			PagesModel pageProperties = new PagesModel(this) { Name = generatedPageName, Title = PrettyText(generatedPageName), Roles = "*" };
			nav.Transaction.AddValue("Name", pageProperties.Name);
			// Root pages are appended at the end of the pages element and added to the menu
			// afterwards by createPageImplementation.
			if (createAtRoot) {
				nav.Append(xml);
				_targetPage = pageProperties.Name;
				_includeInMenu = true;
			} else {
				// A child page is placed under the page named page.Name.
				if (nav.SelectAndMoveNext("a:page[@name='{0}']", page.Name)) {
					// Pipes in the text are turned into "/", so the text stays one path segment.
					pageProperties.Text = PrettyText(pageProperties.Title).Replace("|", "/");
					pageProperties.Path = nav.GetAttribute("path") + " | " + pageProperties.Text;
					// The new page goes after the parent's last descendant, so it becomes the last
					// child in the menu.
					string lastPageName = FindLastChildOfPage(nav, new List<string>());
					if (nav.SelectAndMoveNext("ancestor::a:pages/a:page[@name='{0}']", lastPageName)) {
						nav.InsertAfter(xml);
					}
					nav.EndSelect();
					// The parent page is logged as the context of the insert.
					nav.Transaction.Target["context"] = "/page/" + page.Name;
				}
				nav.EndSelect();
			}
			// The new page is selected on the client, given its path when it is a child,
			// renumbered with the pages after it, and given its initial properties.
			if (nav.SelectAndMoveNext("a:page[@name='{0}']", pageProperties.Name)) {
				selectIdentifiers.Add(pageProperties.Name);
				if (!createAtRoot) {
					nav.SetAttribute("path", pageProperties.Path);
				}
				// fix index of sibling nodes
				ReIndexPages(nav, pageProperties.Name);
				// persist the properties of the new page
				PersistModifiedProperties(nav, pageProperties);
			}
			// Closes the selection of the new page, whether or not it was found.
			nav.EndSelect();
		}

	}

}
