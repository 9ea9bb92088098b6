/*
 * Implements the rules that list, insert, update, rename, remove, copy and move the fields of a
 * data controller, each field being a c:field element under c:fields in the controller's XML
 * markup. Every rule that changes markup runs the same edit twice, first through a
 * ControllerNavigator and then through a CacheControllersNavigator, so both copies receive the
 * same change. Rename and remove also follow references to the field: dataField bindings, Text
 * command text, view sort expressions and items lookups, including lookups in other controller
 * files on disk. Results go back through RESTfulResult as sets of resource URLs to refresh and
 * identifiers to select.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Xml.XPath;
using System.Xml;
using PelneLia.Data;
using PelneLia.Web;
using PelneLia.Handlers;
using PelneLia.Services.Rest;
using System.Data.Common;
using PelneLia.Models;
using Newtonsoft.Json.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;

namespace PelneLia.Rules
{
    /// <summary>
    /// Each rule method is bound to an action by its Rule attribute and receives a FieldsModel
    /// whose per-property FieldValue entries carry Modified flags; those flags decide which
    /// properties reach the markup.
    /// </summary>
    public class FieldsBusinessRules : SharedBusinessRules
    {

        /// <summary>
        /// Renames one field and rewrites every reference to it. The controller pass collects
        /// touched resource URLs, renames the element, regenerates a generated label, and updates
        /// dataField bindings, command text and sort expressions. Lookups in other controller files
        /// follow. The cache pass then repeats the edits and also fixes items lookups in its own
        /// markup, and finally the resource location itself is renamed.
        /// </summary>
        [Rule("rename")]
        public void renameImplementation(FieldsModel field)
        {
            // This is the requested name. EnsureUniqueIdentifier below may change it through its
            // ref parameter, and every later step uses the adjusted value.
            string newIdentifier = ReadNewIdentifier();

            FieldValue[] controllerIdentifier = Resource["Controllers"];
            FieldValue[] fieldIdentifier = Resource["Fields"];
            // The current name comes from the request path. It is kept because references still
            // carry it after the element has been renamed.
            string oldIdentifier = (string)fieldIdentifier[0].Value;

            // A set, so a URL reached by several steps, or by both attributes of one lookup, is
            // reported only once.
            HashSet<string> refreshParent = new HashSet<string>();

            // Starts on the c:field whose name matches the path identifier, using the
            // [@name='{0}'] filter.
            ControllerNavigator nav = new ControllerNavigator("c:fields/c:field", fieldIdentifier, "[@name='{0}']");
            nav.Run(() =>
            {
                refreshParent.Add(ToControllerResourceUrl(nav));
                // Computed before the name changes. A label equal to PrettyText of the old name
                // counts as generated and is regenerated from the new name. A label the user
                // edited differs from it and is left alone.
                bool updateLabel = nav.GetAttribute("label") == PrettyText(oldIdentifier);
                string xpath = "ancestor::c:fields/c:field/@name";
                // Compares against the names of all fields of this controller and may adjust
                // newIdentifier so the new name does not clash with a sibling.
                nav.EnsureUniqueIdentifier(ref newIdentifier, xpath);
                nav.SetAttribute("name", newIdentifier);
                // The Rename entry carries the final name as its KindValue.
                nav.Transaction = new StudioTransaction
                {
                    Log = StudioLog.Controllers,
                    Kind = LogTransactionKind.Rename,
                    Controller = true,
                    Field = true,
                    KindValue = newIdentifier
                };
                if (updateLabel)
                {
                    // The name was already written just above. Clearing Modified on the Name value
                    // makes PersistModifiedProperties write only the label and not the name a
                    // second time.
                    FieldValue nameField = field[FieldsDataField.Name];
                    nameField.NewValue = null;
                    nameField.OldValue = newIdentifier;
                    nameField.Modified = false;
                    // The label change is logged as its own Update transaction, after the rename.
                    nav.Transaction = new StudioTransaction
                    {
                        Log = StudioLog.Controllers,
                        Kind = LogTransactionKind.Update,
                        Controller = true,
                        Field = true
                    };
                    field.Label = PrettyText(newIdentifier);
                    PersistModifiedProperties(nav, field);
                }
                // Every dataField, in any view of this controller, that binds the old name
                // directly is pointed at the new one. Each of their resource URLs is added to the
                // refresh set.
                nav.Select("ancestor::c:dataController//c:dataField[@fieldName='{0}']", oldIdentifier);
                while (nav.MoveNext())
                {
                    refreshParent.Add(ToControllerResourceUrl(nav));
                    nav.SetAttribute("fieldName", newIdentifier);
                }
                nav.EndSelect();
                // Bindings that use the field as their alias get the new alias name.
                nav.Select("ancestor::c:dataController//c:dataField[@aliasFieldName='{0}']", oldIdentifier);
                while (nav.MoveNext())
                {
                    refreshParent.Add(ToControllerResourceUrl(nav));
                    nav.SetAttribute("aliasFieldName", newIdentifier);
                }
                nav.EndSelect();
                // The predicate not(@custom!='true') holds when a command has no custom attribute
                // or has custom='true'. Only the text of such Text commands is searched for the
                // old name.
                nav.Select("ancestor::c:dataController//c:command[@type='Text' and not(@custom!='true')]/c:text");
                while (nav.MoveNext())
                {
                    ReplaceFieldNameInCommandText(nav, oldIdentifier, newIdentifier);
                }
                nav.EndSelect();
                // Only views with a non-empty sortExpression are visited.
                nav.Select("ancestor::c:dataController//c:view[@sortExpression!='']");
                while (nav.MoveNext())
                {
                    ReplaceFieldNameInSortExpression(nav, oldIdentifier, newIdentifier);
                }
                nav.EndSelect();
            });
            // Runs outside nav.Run. It renames lookups in other controller files that point at
            // this controller and use the old name as value or text field, and it adds their URLs
            // to refreshParent.
            ReplaceLookupReferences((string)controllerIdentifier[0].Value, oldIdentifier, newIdentifier, refreshParent);
            // The cache navigator finds the field through the same identifier array and
            // [@name='{0}'] filter, and the cache still holds the field under its old name. The
            // array is therefore set to the old name before this pass.
            fieldIdentifier[0].Value = oldIdentifier;
            // The cache pass repeats the controller edits. It collects no URLs and sets no
            // transactions.
            CacheControllersNavigator cacheNav = new CacheControllersNavigator("c:fields/c:field", fieldIdentifier, "[@name='{0}']");
            cacheNav.Run(() =>
            {
                // Judged from the cache's own label. PersistModifiedProperties then writes
                // whatever properties carry a Modified flag on field, which the controller pass
                // may already have set.
                bool updateLabel = cacheNav.GetAttribute("label") == PrettyText(oldIdentifier);
                string xpath = "ancestor::c:fields/c:field/@name";
                // Runs again on the already adjusted name, this time against the cache's sibling
                // fields.
                cacheNav.EnsureUniqueIdentifier(ref newIdentifier, xpath);
                cacheNav.SetAttribute("name", newIdentifier);
                if (updateLabel)
                {
                    PersistModifiedProperties(cacheNav, field);
                }
                cacheNav.Select("ancestor::c:dataController//c:dataField[@fieldName='{0}']", oldIdentifier);
                while (cacheNav.MoveNext())
                {
                    cacheNav.SetAttribute("fieldName", newIdentifier);
                }
                cacheNav.EndSelect();
                cacheNav.Select("ancestor::c:dataController//c:dataField[@aliasFieldName='{0}']", oldIdentifier);
                while (cacheNav.MoveNext())
                {
                    cacheNav.SetAttribute("aliasFieldName", newIdentifier);
                }
                cacheNav.EndSelect();
                cacheNav.Select("ancestor::c:dataController//c:command[@type='Text' and not(@custom!='true')]/c:text");
                while (cacheNav.MoveNext())
                {
                    ReplaceFieldNameInCommandText(cacheNav, oldIdentifier, newIdentifier);
                }
                cacheNav.EndSelect();
                cacheNav.Select("ancestor::c:dataController//c:view[@sortExpression!='']");
                while (cacheNav.MoveNext())
                {
                    ReplaceFieldNameInSortExpression(cacheNav, oldIdentifier, newIdentifier);
                }
                cacheNav.EndSelect();
                // Searches from the document root, so items lookups anywhere in the cache markup
                // that reference this controller are renamed. This is the in-cache counterpart of
                // ReplaceLookupReferences.
                cacheNav.Select("//c:items[@dataController='{0}']", controllerIdentifier[0].Value);
                while (cacheNav.MoveNext())
                {
                    if (cacheNav.GetAttribute("dataValueField") == oldIdentifier)
                    {
                        cacheNav.SetAttribute("dataValueField", newIdentifier);
                    }
                    if (cacheNav.GetAttribute("dataTextField") == oldIdentifier)
                    {
                        cacheNav.SetAttribute("dataTextField", newIdentifier);
                    }
                }
                cacheNav.EndSelect();
            });
            // Renames the resource itself. When the resource has a dataFields identifier, the
            // callback also writes the new name into the location segment third from the end.
            RenameResource(newIdentifier, (List<string> location) =>
            {
                if (Resource["dataFields"] != null)
                {
                    location[location.Count - 3] = newIdentifier;
                }
            });
            // SelectIdentifiers holds the final, possibly adjusted, name, so the client selects
            // the renamed field.
            RESTfulResult = new
            {
                ResourceWasChanged = true,
                RefreshParent = refreshParent,
                SelectIdentifiers = new[] { newIdentifier }
            };
        }

        /// <summary>
        /// Scans every controller file of the project for c:items lookups that reference controller
        /// and name oldIdentifier as dataValueField or dataTextField. A non-empty newIdentifier
        /// replaces the attribute value. A null or empty one deletes the attribute, which is how
        /// removeImplementation clears lookups to a deleted field. Each hit adds that lookup's
        /// controller URL to refreshParent. A file is written back, pretty-printed in UTF-8, only
        /// when it changed.
        /// </summary>
        public void ReplaceLookupReferences(string controller, string oldIdentifier, string newIdentifier, HashSet<string> refreshParent)
        {
            ProjectsModel project = ProjectsBusinessRules.FindProject();
            foreach (string controllerFileName in project.EnumerateControllerFileNames())
            {
                string markup = File.ReadAllText(controllerFileName);
                // A text test on the raw markup avoids parsing files that cannot hold a lookup to
                // this controller. The pattern needs a space before the attribute and the value in
                // double quotes.
                if (Regex.IsMatch(markup, " dataController=\"" + controller + "\""))
                {
                    bool modified = false;
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(markup);
                    XPathNavigator nav = doc.CreateNavigator();
                    var ns = new XmlNamespaceManager(nav.NameTable);
                    // XPath needs the c prefix bound to the same namespace URI that new field and
                    // item markup is created with.
                    ns.AddNamespace("c", "urn:schemas-velsalia-com:data-aquarium");
                    // Selects every items element in the file, at any depth, whose dataController
                    // is the given controller.
                    XPathNodeIterator iterator = nav.Select(String.Format("//c:items[@dataController='{0}']", controller), ns);
                    while (iterator.MoveNext())
                    {
                        if (iterator.Current.GetAttribute("dataValueField", String.Empty) == oldIdentifier)
                        {
                            // The value and text attributes are checked separately, so a lookup
                            // using the old name for both adds its URL twice, which the set
                            // absorbs.
                            refreshParent.Add(ToControllerResourceUrl(iterator, ns));
                            XPathNavigator attr = iterator.Current.SelectSingleNode("@dataValueField");
                            if (!String.IsNullOrEmpty(newIdentifier))
                                attr.SetValue(newIdentifier);
                            else
                                attr.DeleteSelf();
                            modified = true;
                        }
                        if (iterator.Current.GetAttribute("dataTextField", String.Empty) == oldIdentifier)
                        {
                            refreshParent.Add(ToControllerResourceUrl(iterator, ns));
                            XPathNavigator attr = iterator.Current.SelectSingleNode("@dataTextField");
                            if (!String.IsNullOrEmpty(newIdentifier))
                                attr.SetValue(newIdentifier);
                            else
                                attr.DeleteSelf();
                            modified = true;
                        }
                    }
                    // Files that needed no change are never rewritten and keep their formatting.
                    if (modified)
                    {
                        File.WriteAllText(controllerFileName, ControllerNavigator.ToPrettyXml(doc.OuterXml), Encoding.UTF8);
                    }
                }
            }
        }

        /// <summary>
        /// Copying is DropNodes with move false: the dropped field items, fields or controllers are
        /// duplicated and the sources are kept.
        /// </summary>
        [Rule("copy")]
        public void copyImplementation(FieldsModel target)
        {
            DropNodes(target, false);
        }

        /// <summary>
        /// Writes the modified properties of one field into both the controller markup and the
        /// cache. The Update transaction is attached to the controller navigator before it runs.
        /// </summary>
        [Rule("Update")]
        public void UpdateImplementation(FieldsModel field)
        {
            PreventDefault();
            FieldValue[] fieldIdentifier = Resource["Fields"];

            ControllerNavigator nav = new ControllerNavigator("c:fields/c:field", fieldIdentifier, "[@name='{0}']");
            nav.Transaction = new StudioTransaction
            {
                Log = StudioLog.Controllers,
                Kind = LogTransactionKind.Update,
                Controller = true,
                Field = true
            };
            nav.Run(() =>
            {
                PersistModifiedProperties(nav, field);
            });
            CacheControllersNavigator cacheNav = new CacheControllersNavigator("c:fields/c:field", fieldIdentifier, "[@name='{0}']");
            cacheNav.Run(() =>
            {
                PersistModifiedProperties(cacheNav, field);
            });
        }

        /// <summary>
        /// Writes to the element nav stands on only those properties whose FieldValue has Modified
        /// set, so untouched attributes keep their markup. The last argument is a property name
        /// passed along with each value. Most properties become attributes of the field element,
        /// formula is written as a child element, and the four-argument calls set attributes on the
        /// dataView or items child element.
        /// </summary>
        protected void PersistModifiedProperties(DataNavigator nav, FieldsModel field)
        {
            if (field[FieldsDataField.Name].Modified)
            {
                nav.SetAttribute("name", field.Name, "Name");
            }
            if (field[FieldsDataField.Type].Modified)
            {
                nav.SetAttribute("type", field.Type, "Type");
            }
            if (field[FieldsDataField.Length].Modified)
            {
                nav.SetAttribute("length", field.Length, "Length");
            }
            if (field[FieldsDataField.IsPrimaryKey].Modified)
            {
                nav.SetAttribute("isPrimaryKey", field.IsPrimaryKey, "IsPrimaryKey");
            }
            if (field[FieldsDataField.IsVirtual].Modified)
            {
                nav.SetAttribute("isVirtual", field.IsVirtual, "IsVirtual");
            }
            if (field[FieldsDataField.Label].Modified)
            {
                nav.SetAttribute("label", field.Label, "Label");
            }
            if (field[FieldsDataField.ShowInSummary].Modified)
            {
                nav.SetAttribute("showInSummary", field.ShowInSummary, "ShowInSummary");
            }
            if (field[FieldsDataField.ReadOnly].Modified)
            {
                nav.SetAttribute("readOnly", field.ReadOnly, "ReadOnly");
            }
            if (field[FieldsDataField.AllowNulls].Modified)
            {
                nav.SetAttribute("allowNulls", field.AllowNulls, "AllowNulls");
            }
            if (field[FieldsDataField.DataFormatString].Modified)
            {
                nav.SetAttribute("dataFormatString", field.DataFormatString, "DataFormatString");
            }
            if (field[FieldsDataField.FormatOnClient].Modified)
            {
                // AllFields reads a missing formatOnClient as true. True is therefore turned into
                // null, and only false has to appear in markup.
                if (field.FormatOnClient == true) field.FormatOnClient = null;
                nav.SetAttribute("formatOnClient", field.FormatOnClient, "FormatOnClient");
            }
            if (field[FieldsDataField.HtmlEncode].Modified)
            {
                nav.SetAttribute("htmlEncode", field.HtmlEncode, "HtmlEncode");
            }
            if (field[FieldsDataField.AllowSorting].Modified)
            {
                nav.SetAttribute("allowSorting", field.AllowSorting, "AllowSorting");
            }
            if (field[FieldsDataField.AllowQBE].Modified)
            {
                nav.SetAttribute("allowQBE", field.AllowQBE, "AllowQBE");
            }
            if (field[FieldsDataField.OnDemand].Modified)
            {
                nav.SetAttribute("onDemand", field.OnDemand, "OnDemand");
            }
            if (field[FieldsDataField.OnDemandStyle].Modified)
            {
                nav.SetAttribute("onDemandStyle", field.OnDemandStyle, "OnDemandStyle");
            }
            if (field[FieldsDataField.OnDemandHandler].Modified)
            {
                nav.SetAttribute("onDemandHandler", field.OnDemandHandler, "OnDemandHandler");
            }
            if (field[FieldsDataField.SourceFields].Modified)
            {
                nav.SetAttribute("sourceFields", field.SourceFields, "SourceFields");
            }
            if (field[FieldsDataField.Computed].Modified)
            {
                nav.SetAttribute("computed", field.Computed, "Computed");
            }
            if (field[FieldsDataField.Formula].Modified)
            {
                // The formula is kept as the text of a formula child element, not as an attribute.
                // AllFields reads it back with GetElement.
                nav.SetElement("formula", field.Formula, "Formula");
            }
            if (field[FieldsDataField.DefaultExpression].Modified)
            {
                nav.SetAttribute("default", field.DefaultExpression, "Default");
            }
            if (field[FieldsDataField.DataViewController].Modified)
            {
                // These four properties live on a dataView child element. The view property is
                // passed under the name DataViewId.
                nav.SetAttribute("dataView", "controller", field.DataViewController, "DataViewController");
            }
            if (field[FieldsDataField.DataViewView].Modified)
            {
                nav.SetAttribute("dataView", "view", field.DataViewView, "DataViewId");
            }
            if (field[FieldsDataField.DataViewFilterFields].Modified)
            {
                nav.SetAttribute("dataView", "filterFields", field.DataViewFilterFields, "DataViewFilterFields");
            }
            if (field[FieldsDataField.DataViewFilterSource].Modified)
            {
                nav.SetAttribute("dataView", "filterSource", field.DataViewFilterSource, "DataViewFilterSource");
            }
            if (field[FieldsDataField.ItemsStyle].Modified)
            {
                // The style value None is stored as null.
                if (field.ItemsStyle == "None") field.ItemsStyle = null;
                nav.SetAttribute("items", "style", field.ItemsStyle, "ItemsStyle");
            }
            // The items properties are attributes of the items child element, the same element
            // that CreateFieldItem and DropNodes put static items into.
            if (field[FieldsDataField.ItemsDataController].Modified)
            {
                nav.SetAttribute("items", "dataController", field.ItemsDataController, "ItemsDataController");
            }
            if (field[FieldsDataField.ItemsView].Modified)
            {
                nav.SetAttribute("items", "dataView", field.ItemsView, "ItemsDataView");
            }
            if (field[FieldsDataField.ItemsDataValueField].Modified)
            {
                nav.SetAttribute("items", "dataValueField", field.ItemsDataValueField, "ItemsDataValueField");
            }
            if (field[FieldsDataField.ItemsDataTextField].Modified)
            {
                nav.SetAttribute("items", "dataTextField", field.ItemsDataTextField, "ItemsDataTextField");
            }
            if (field[FieldsDataField.ItemsCopy].Modified)
            {
                nav.SetAttribute("items", "copy", field.ItemsCopy, "Copy");
            }
            if (field[FieldsDataField.ItemsNewView].Modified)
            {
                nav.SetAttribute("items", "newDataView", field.ItemsNewView, "ItemsNewDataView");
            }
            if (field[FieldsDataField.ItemsTargetController].Modified)
            {
                nav.SetAttribute("items", "targetController", field.ItemsTargetController, "ItemsTargetController");
            }
            if (field[FieldsDataField.ContextFields].Modified)
            {
                nav.SetAttribute("contextFields", field.ContextFields, "ContextFields");
            }
            if (field[FieldsDataField.CausesCalculate].Modified)
            {
                // AllFields reads causesCalculate as true only when it equals "true". Any other
                // value is stored as null, so the attribute appears only when it is set.
                if (field.CausesCalculate != true) field.CausesCalculate = null;
                nav.SetAttribute("causesCalculate", field.CausesCalculate, "CausesCalculate");
            }
            if (field[FieldsDataField.Roles].Modified)
            {
                nav.SetAttribute("roles", field.Roles, "Roles");
            }
            if (field[FieldsDataField.WriteRoles].Modified)
            {
                nav.SetAttribute("writeRoles", field.WriteRoles, "WriteRoles");
            }
        }


        /// <summary>
        /// Delete is routed to the remove rule. UseSelfAsGenericDataParameter makes this resource
        /// the data list that removeImplementation reads.
        /// </summary>
        [Rule("Delete")]
        public void DeleteImplementation(FieldsModel instance)
        {
            PreventDefault();
            UseSelfAsGenericDataParameter();

            removeImplementation(instance);
        }

        /// <summary>
        /// Creates a field from the posted model in both the controller and the cache. Each
        /// navigator starts on the data controller element itself.
        /// </summary>
        [Rule("Insert")]
        public void InsertImplementation(FieldsModel field)
        {
            PreventDefault();
            FieldValue[] controller = Resource["Controllers"];
            ControllerNavigator nav = new ControllerNavigator(".");
            nav.Run(() =>
            {
                CreateField(nav, field);
            });
            CacheControllersNavigator cacheNav = new CacheControllersNavigator(".");
            cacheNav.Run(() =>
            {
                CreateField(cacheNav, field);
            });
        }

        /// <summary>
        /// Appends a new c:field to the controller's fields collection, creating the collection
        /// when absent. The element starts with a name, a type, and a length for String fields with
        /// a positive Length. EnsureUniqueIdentifier may change the name against existing fields,
        /// and the chosen name is written back to field.Name together with a PrettyText label.
        /// Because field.Name is updated, the cache pass in InsertImplementation starts from the
        /// name the controller pass settled on.
        /// </summary>
        public void CreateField(DataNavigator nav, FieldsModel field)
        {
            nav.EnsureElement("fields");
            if (nav.SelectAndMoveNext("c:fields"))
            {
                string name = field.Name;
                string xml = string.Empty;
                XmlDocument doc = new XmlDocument();
                // The element is built in a separate document so that it carries the controller
                // namespace when its OuterXml is appended.
                doc.LoadXml("<field xmlns=\"urn:schemas-velsalia-com:data-aquarium\"/>");
                XPathNavigator element = doc.CreateNavigator().SelectSingleNode("/*");
                element.CreateAttribute(string.Empty, "name", string.Empty, name);
                if (!String.IsNullOrEmpty(field.Type))
                    element.CreateAttribute(string.Empty, "type", string.Empty, field.Type);
                // For example, Type String with Length 50 adds length="50". Other types, or a
                // Length of 0, add no length.
                if (field.Type == "String" && field.Length > 0)
                    element.CreateAttribute(string.Empty, "length", string.Empty, field.Length.ToString());
                // Returns the markup with the possibly changed name and updates name through the
                // ref. For example, a clash with an existing field yields a different name in both
                // the XML and name.
                xml = nav.EnsureUniqueIdentifier(element.OuterXml, ref name, "/c:dataController/c:fields/c:field/@name");
                field.Name = name;
                field.Label = PrettyText(name);
                nav.Append(xml);
                nav.Transaction = new StudioTransaction
                {
                    Log = StudioLog.Controllers,
                    Kind = LogTransactionKind.Insert,
                    KindAttributeName = "type",
                    KindAttributeValue = "field",
                    Controller = true
                };
                // When the controller has no command text at all, the new field is flagged as
                // virtual.
                if (!nav.SelectAndMoveNext("ancestor::c:dataController/c:commands/c:command/c:text"))
                    field.IsVirtual = true;
                nav.EndSelect();
                // The appended field is the last child, so this step moves onto it before the
                // remaining modified properties are written to it.
                if (nav.SelectAndMoveNext("c:field[last()]"))
                {
                    PersistModifiedProperties(nav, field);
                }
                nav.EndSelect();
            }
            // Closes the c:fields selection opened above, whether or not it succeeded.
            nav.EndSelect();
        }

        /// <summary>
        /// Adds a static item to the field named in the path. refreshSelf receives this resource's
        /// URL when CreateFieldItem returns 1 or less, as for the first item. refreshChildren
        /// receives it for a later item. The cache pass adds the same item to the cache without
        /// changing the refresh sets.
        /// </summary>
        [Rule("createFieldItem")]
        public void createFieldItemImplementation(FieldsModel instance)
        {
            HashSet<string> selectIdentifiers = new HashSet<string>();
            HashSet<string> refreshChildren = new HashSet<string>();
            HashSet<string> refreshSelf = new HashSet<string>();

            FieldValue[] fields = Resource["Fields"];
            // The field name goes straight into the XPath, so both navigators start on that field.
            string xpath = string.Format("c:fields/c:field[@name='{0}']", fields[0].Value);

            ControllerNavigator nav = new ControllerNavigator(xpath);
            nav.Run(() =>
            {
                int index = CreateFieldItem(nav, selectIdentifiers);
                if (index > 1)
                {
                    refreshChildren.Add(Resource.SelfUrl);
                }
                else
                {
                    refreshSelf.Add(Resource.SelfUrl);
                }
            });
            CacheControllersNavigator cacheNav = new CacheControllersNavigator(xpath);
            cacheNav.Run(() =>
            {
                CreateFieldItem(cacheNav, selectIdentifiers);
            });
            RESTfulResult = new
            {
                ResourceWasChanged = true,
                RefreshChildren = refreshChildren,
                RefreshSelf = refreshSelf,
                SelectIdentifiers = selectIdentifiers
            };
        }

        /// <summary>
        /// Appends an item whose value has the form ItemN to the field's items, and returns N, or 0
        /// when no items element is found. N starts one past the current item count and grows until
        /// no item has that value. For example, with Item1 and Item2 present the count is 2, Item3
        /// is tried and, if free, used, and 3 is returned. If Item3 already exists, Item4 is used
        /// and 4 is returned.
        /// </summary>
        protected int CreateFieldItem(DataNavigator nav, HashSet<string> selectIdentifiers)
        {
            int index = 0;
            nav.EnsureElement("items");
            nav.Select("c:items");
            if (nav.MoveNext())
            {
                index = Convert.ToInt32(nav.Iterator.Current.Evaluate("count(c:item)", nav.Resolver));
                // The count before appending equals the new item's zero-based position, because
                // the item is appended last. That position is its select identifier, the same
                // numbering DropNodes uses for field-items URLs.
                int i = index;
                string itemValue = null;
                bool exists = true;
                while (exists)
                {
                    itemValue = "Item" + (++index);
                    if (!(exists = nav.SelectAndMoveNext("c:item[@value='{0}']", itemValue)))
                    {
                        exists = false;
                    }
                    nav.EndSelect();
                }
                // The text is derived from the value, such as PrettyText of Item3.
                string itemText = PrettyText(itemValue);
                nav.Append("<item xmlns=\"urn:schemas-velsalia-com:data-aquarium\"/>");
                if (nav.SelectAndMoveNext("c:item[last()]"))
                {
                    nav.SetAttribute("value", itemValue);
                    nav.SetAttribute("text", itemText);
                    // Only on navigators that support logging is the Insert transaction recorded
                    // and the item's position added to selectIdentifiers.
                    if (nav.SupportsLogging)
                    {
                        nav.Transaction = new StudioTransaction
                        {
                            Log = StudioLog.Controllers,
                            Kind = LogTransactionKind.Insert,
                            KindAttributeName = "type",
                            KindAttributeValue = "item",
                            Controller = true,
                            Field = true
                        };
                        nav.Transaction.AddValue("Value", itemValue);
                        nav.Transaction.AddValue("Text", itemText);
                        selectIdentifiers.Add(i.ToString());
                    }
                }
                nav.EndSelect();
                // Runs after the item is in place, for the field that now holds the static items.
                nav.ConfigureFieldAsStaticLookup();
            }
            nav.EndSelect();
            return index;
        }


        /// <summary>
        /// Removes every field in the generic data parameter whose self link names this controller.
        /// For each one, dataField bindings by fieldName are deleted, aliasFieldName attributes
        /// naming it are dropped, and it is taken out of sort expressions before the field element
        /// itself is deleted. Lookups in other controller files are then cleared with
        /// ReplaceLookupReferences. The cache pass repeats the removal and clears matching items
        /// lookups inside the cache.
        /// </summary>
        [Rule("remove")]
        public void removeImplementation(FieldsModel instance)
        {
            var data = ReadGenericDataParameter();
            FieldValue[] controllerIdentifier = Resource["Controllers"];

            // Starts with the current resource URL, so the parent is refreshed even when no
            // binding was touched.
            HashSet<string> refreshParent = new HashSet<string> { Resource.SelfUrl };
            List<string[]> lookupReferences = new List<string[]>();
            ControllerNavigator nav = new ControllerNavigator("c:fields");
            nav.Run(() =>
            {
                foreach (var item in data)
                {
                    string controller = null;
                    string fieldName = null;
                    string url = Convert.ToString(item.SelectToken("_links.self.href"));
                    // For example, a self link ending in /controllers/Orders/fields/ShipCity gives
                    // Controller Orders and FieldName ShipCity. The lazy Controller group stops at
                    // the first /fields/, and FieldName runs to the end of the link.
                    var m = Regex.Match(url, "/controllers/(?'Controller'.+?)/fields/(?'FieldName'.+?)$");
                    if (m.Success)
                    {
                        controller = m.Groups["Controller"].Value;
                        fieldName = m.Groups["FieldName"].Value;

                        // Entries that belong to another controller are skipped in both passes.
                        bool isCurrentController = controller.Equals(controllerIdentifier[0].Value);
                        if (isCurrentController)
                        {
                            nav.Select("c:field[@name='{0}']", fieldName);
                            if (nav.MoveNext())
                            {
                                // Bindings are cloned while iterating and deleted only after the
                                // loop, so the selection being walked is not changed under the
                                // iterator.
                                var list = new List<XPathNavigator>();
                                nav.Select("ancestor::c:dataController//c:dataField[@fieldName='{0}']", fieldName);
                                while (nav.MoveNext())
                                {
                                    refreshParent.Add(ToControllerResourceUrl(nav));
                                    list.Add(nav.Clone());
                                }
                                nav.EndSelect();
                                nav.Select("ancestor::c:dataController//c:dataField[@aliasFieldName='{0}']", fieldName);
                                while (nav.MoveNext())
                                {
                                    refreshParent.Add(ToControllerResourceUrl(nav));
                                    // Only the alias attribute is removed. The binding itself
                                    // stays with its own fieldName.
                                    nav.Select("@aliasFieldName");
                                    if (nav.MoveNext())
                                    {
                                        nav.Delete();
                                    }
                                    nav.EndSelect();
                                }
                                nav.EndSelect();
                                nav.Select("ancestor::c:dataController//c:view[@sortExpression != '']");
                                while (nav.MoveNext())
                                {
                                    ReplaceFieldNameInSortExpression(nav, fieldName, null);
                                }
                                nav.EndSelect();
                                // Deletes the field element that was selected by name above.
                                nav.Delete();
                                foreach (var i in list)
                                {
                                    i.DeleteSelf();
                                }
                                // When the removed field is the resource itself, the resource is
                                // marked as moved.
                                if (url == Resource.SelfUrl)
                                {
                                    Resource.WasMoved = true;
                                }
                                nav.Transaction = new StudioTransaction
                                {
                                    Controller = true,
                                    Field = true,
                                    Kind = LogTransactionKind.Delete
                                };
                                // The transaction target records which field was deleted.
                                nav.Transaction.Target["field"] = fieldName;
                            }
                            else
                            {
                                // A listed field missing from this controller is reported as a 404
                                // with code invalid_path.
                                RESTfulResource.ThrowError(404, "invalid_path", "The '{1}' field does not exist in the '{0}' controller.", controller, fieldName);
                            }
                            nav.EndSelect();
                            // Collected for the lookup cleanup that follows the controller pass.
                            lookupReferences.Add(new string[] { controller, fieldName });
                        }
                    }
                }
            });
            // Runs outside nav.Run. The null new name makes ReplaceLookupReferences delete
            // matching dataValueField and dataTextField attributes in other files.
            foreach (var i in lookupReferences)
            {
                ReplaceLookupReferences(i[0], i[1], null, refreshParent);
            }
            // Emptied so the cache pass builds its own list.
            lookupReferences.Clear();
            CacheControllersNavigator cacheNav = new CacheControllersNavigator("c:fields");
            cacheNav.Run(() =>
            {
                // Uses the same parsing and controller filter as above. It collects no URLs, sets
                // no transaction and raises no 404 when the field is missing from the cache.
                foreach (var item in data)
                {
                    string controller = null;
                    string fieldName = null;
                    string url = Convert.ToString(item.SelectToken("_links.self.href"));
                    var m = Regex.Match(url, "/controllers/(?'Controller'.+?)/fields/(?'FieldName'.+?)$");
                    if (m.Success)
                    {
                        controller = m.Groups["Controller"].Value;
                        fieldName = m.Groups["FieldName"].Value;
                        bool isCurrentController = controller.Equals(controllerIdentifier[0].Value);
                        if (isCurrentController)
                        {
                            cacheNav.Select("c:field[@name='{0}']", fieldName);
                            if (cacheNav.MoveNext())
                            {
                                var list = new List<XPathNavigator>();
                                cacheNav.Select("ancestor::c:dataController//c:dataField[@fieldName='{0}']", fieldName);
                                while (cacheNav.MoveNext())
                                {
                                    list.Add(cacheNav.Clone());
                                }
                                cacheNav.EndSelect();
                                cacheNav.Select("ancestor::c:dataController//c:dataField[@aliasFieldName='{0}']", fieldName);
                                while (cacheNav.MoveNext())
                                {
                                    cacheNav.Select("@aliasFieldName");
                                    if (cacheNav.MoveNext())
                                    {
                                        cacheNav.Delete();
                                    }
                                    cacheNav.EndSelect();
                                }
                                cacheNav.EndSelect();
                                cacheNav.Select("ancestor::c:dataController//c:view[@sortExpression != '']");
                                while (cacheNav.MoveNext())
                                {
                                    ReplaceFieldNameInSortExpression(cacheNav, fieldName, null);
                                }
                                cacheNav.EndSelect();
                                cacheNav.Delete();
                                foreach (var i in list)
                                {
                                    i.DeleteSelf();
                                }
                            }
                            cacheNav.EndSelect();
                            lookupReferences.Add(new string[] { controller, fieldName });
                        }
                    }
                }
                // Inside the cache, both lookup attributes are cleared by setting them to null on
                // every items element that points at the controller.
                foreach (var i in lookupReferences)
                {
                    cacheNav.Select("//c:items[@dataController='{0}']", i[0]);
                    while (cacheNav.MoveNext())
                    {
                        if (cacheNav.GetAttribute("dataValueField") == i[1])
                        {
                            cacheNav.SetAttribute("dataValueField", null);
                        }
                        if (cacheNav.GetAttribute("dataTextField") == i[1])
                        {
                            cacheNav.SetAttribute("dataTextField", null);
                        }
                    }
                    cacheNav.EndSelect();
                }
            });
            RESTfulResult = new
            {
                ResourceWasChanged = true,
                RefreshParent = refreshParent
            };
        }

        /// <summary>
        /// The result set is whatever AllFields builds for the current path.
        /// </summary>
        [Rule("GetData")]
        public void GetDataImplementation(FieldsModel instance)
        {
            ResultSetArray = AllFields();
        }

        /// <summary>
        /// Returns the controller's fields as models. With a Fields identifier in the path, only
        /// that field is read, with the full set of properties. Without one, every field is listed
        /// with the basic set. A DataFields identifier narrows the list to the names that data
        /// field references. When a specific field was asked for and nothing was found, a 404 is
        /// raised.
        /// </summary>
        public List<FieldsModel> AllFields()
        {
            List<FieldsModel> list = new List<FieldsModel>();
            FieldValue[] fields = Resource["Fields"];
            FieldValue[] dataFieldIdentifier = Resource["DataFields"];
            List<string> referencedFieldNames = new List<string>();
            ControllerNavigator nav = new ControllerNavigator("c:fields/c:field", fields, "[@name='{0}']");
            try
            {
                // Builds referencedFieldNames from three sources: the data field's own name and
                // alias from the view in the path, the sourceFields of the field with that name,
                // and the target names in its items copy attribute.
                if (dataFieldIdentifier != null)
                {
                    var viewIdentifier = Resource.LookupNavigationIdentifier("Views");
                    if (viewIdentifier != null)
                    {
                        string xpath = String.Format("/c:dataController/c:views/c:view[@id='{0}']//c:dataField[@fieldName='{1}']", viewIdentifier[0].Value, dataFieldIdentifier[0].Value);
                        // A clone is used so that this lookup does not move nav, which still has
                        // to iterate the fields below.
                        var n = nav.Navigator.Clone().SelectSingleNode(xpath, nav.Resolver);
                        if (n != null)
                        {
                            referencedFieldNames.Add(n.GetAttribute("fieldName", String.Empty));
                            var alias = n.GetAttribute("aliasFieldName", String.Empty);
                            if (!String.IsNullOrEmpty(alias))
                                referencedFieldNames.Add(alias);
                            xpath = String.Format("/c:dataController/c:fields/c:field[@name='{0}']", dataFieldIdentifier[0].Value);
                            var n2 = nav.Navigator.Clone().SelectSingleNode(xpath, nav.Resolver);
                            if (n2 != null)
                            {
                                string sourceFields = n2.GetAttribute("sourceFields", String.Empty);
                                if (!String.IsNullOrEmpty(sourceFields))
                                    referencedFieldNames.AddRange(Regex.Split(sourceFields, @"\s*,\s*"));
                                var copy = n2.SelectSingleNode("c:items/@copy", nav.Resolver);
                                if (copy != null && !String.IsNullOrEmpty(copy.Value))
                                {
                                    // Takes each word that stands before an equals sign. For
                                    // example, "ShipName=CompanyName, ShipCity = City" adds
                                    // ShipName and ShipCity but not CompanyName or City.
                                    Match m = Regex.Match(copy.Value, @"\b(\w+)\s*=");
                                    while (m.Success)
                                    {
                                        referencedFieldNames.Add(m.Groups[1].Value);
                                        m = m.NextMatch();
                                    }
                                }
                            }
                        }
                    }
                }
                while (nav.MoveNext())
                {
                    string name = nav.GetAttribute("name");
                    // Without a DataFields identifier every field is kept. With one, only the
                    // names collected above are kept.
                    if (dataFieldIdentifier == null || referencedFieldNames.Contains(name))
                    {
                        FieldsModel item = new FieldsModel
                        {
                            Name = name,
                            Type = nav.GetAttribute("type"),
                            AllowNulls = nav.GetAttribute("allowNulls") != "false",
                            IsPrimaryKey = nav.GetAttribute("isPrimaryKey") == "true",
                            IsVirtual = nav.GetAttribute("isVirtual") == "true",
                            HasFieldItems = false,
                            Label = nav.GetAttribute("label")
                        };
                        string length = nav.GetAttribute("length");
                        // Length is parsed only when the attribute is present.
                        if (!String.IsNullOrEmpty(length))
                            item.Length = Convert.ToInt32(length);
                        item.ReadOnly = nav.GetAttribute("readOnly") == "true";
                        nav.Select("c:items");
                        if (nav.MoveNext())
                        {
                            item.ItemsDataController = nav.GetAttribute("dataController");
                            item.ItemsDataValueField = nav.GetAttribute("dataValueField");
                            item.ItemsDataTextField = nav.GetAttribute("dataTextField");
                            item.ItemsStyle = nav.GetAttribute("style");
                            item.ItemsTargetController = nav.GetAttribute("targetController");
                            // HasFieldItems tells whether the items element holds at least one
                            // static item.
                            bool hasFieldItems = nav.SelectAndMoveNext("c:item");
                            nav.EndSelect();
                            item.HasFieldItems = hasFieldItems;
                        }
                        nav.EndSelect();
                        item.Roles = nav.GetAttribute("roles");
                        item.WriteRoles = nav.GetAttribute("writeRoles");
                        // The detailed properties are read only when a single field was requested.
                        if (fields != null)
                        {
                            item.DataFormatString = nav.GetAttribute("dataFormatString");
                            item.AllowSorting = nav.GetAttribute("allowSorting") != "false";
                            item.AllowQBE = nav.GetAttribute("allowQBE") != "false";
                            item.ShowInSummary = nav.GetAttribute("showInSummary") == "true";
                            item.OnDemand = nav.GetAttribute("onDemand") == "true";
                            item.OnDemandStyle = nav.GetAttribute("onDemandStyle");
                            item.OnDemandHandler = nav.GetAttribute("onDemandHandler");
                            item.SourceFields = nav.GetAttribute("sourceFields");
                            item.DefaultExpression = nav.GetAttribute("default");
                            item.FormatOnClient = nav.GetAttribute("formatOnClient") != "false";
                            item.ContextFields = nav.GetAttribute("contextFields");
                            item.Computed = nav.GetAttribute("computed") == "true";
                            item.Formula = nav.GetElement("c:formula");
                            item.HtmlEncode = nav.GetAttribute("htmlEncode") != "false";
                            item.CausesCalculate = nav.GetAttribute("causesCalculate") == "true";
                            item.Editor = nav.GetAttribute("editor");
                            // The items element is read again, this time for the view, new view
                            // and copy values that the basic pass skips.
                            nav.Select("c:items");
                            if (nav.MoveNext())
                            {
                                item.ItemsDataController = nav.GetAttribute("dataController");
                                item.ItemsView = nav.GetAttribute("dataView");
                                item.ItemsNewView = nav.GetAttribute("newDataView");
                                item.ItemsDataValueField = nav.GetAttribute("dataValueField");
                                item.ItemsDataTextField = nav.GetAttribute("dataTextField");
                                item.ItemsNewView = nav.GetAttribute("newDataView");
                                item.ItemsCopy = nav.GetAttribute("copy");
                            }
                            nav.EndSelect();
                            // The dataView child supplies the four DataView properties that
                            // PersistModifiedProperties writes back to it.
                            nav.Select("c:dataView");
                            if (nav.MoveNext())
                            {
                                item.DataViewController = nav.GetAttribute("controller");
                                item.DataViewView = nav.GetAttribute("view");
                                item.DataViewFilterSource = nav.GetAttribute("filterSource");
                                item.DataViewFilterFields = nav.GetAttribute("filterFields");
                            }
                            nav.EndSelect();
                        }
                        list.Add(item);
                    }
                }
            }
            catch (Exception)
            {
            }
            // This check also runs when an exception ended the scan early. With a specific field
            // requested, an empty list raises a 404.
            if (list.Count == 0 && fields != null)
            {
                RESTfulResource.ThrowError(404, "invalid_path", "The '{0}' field does not exist in the '{1}' controller.", fields[0].Value, nav.ControllerName);
            }
            return list;
        }

        /// <summary>
        /// Moving is DropNodes with move true: sources in this controller are deleted after being
        /// read.
        /// </summary>
        [Rule("move")]
        public void moveImplementation(FieldsModel target)
        {
            DropNodes(target, true);
        }

        /// <summary>
        /// Handles field items, fields or whole controllers dropped onto the fields collection or
        /// onto one field. With no Fields identifier, the navigators start on c:fields. With one,
        /// they start on the field of that name. Both passes fill the same result sets, so entries
        /// produced twice appear once.
        /// </summary>
        public void DropNodes(FieldsModel target, bool move)
        {
            var data = ReadGenericDataParameter();
            FieldValue[] controllerIdentifier = Resource["Controllers"];
            FieldValue[] fieldIdentifier = Resource["Fields"];
            HashSet<string> refreshChildren = new HashSet<string>();
            HashSet<string> refreshParent = new HashSet<string>();
            HashSet<string> selectIdentifiers = new HashSet<string>();
            ControllerNavigator nav = new ControllerNavigator(fieldIdentifier == null ? "c:fields" : "c:fields/c:field", fieldIdentifier, "[@name='{0}']")
            {
                RequiredNodes = "fields"
            };
            nav.Run(() =>
            {
                DropNodes(nav, move, controllerIdentifier, fieldIdentifier, data, selectIdentifiers, refreshParent, refreshChildren);
            });
            CacheControllersNavigator cacheNav = new CacheControllersNavigator(fieldIdentifier == null ? "c:fields" : "c:fields/c:field", fieldIdentifier, "[@name='{0}']")
            {
                RequiredNodes = "fields"
            };
            cacheNav.Run(() =>
            {
                // The cache navigator is passed where a ControllerNavigator is expected, so the
                // same drop logic runs on the cache.
                DropNodes(cacheNav, move, controllerIdentifier, fieldIdentifier, data, selectIdentifiers, refreshParent, refreshChildren);
            });
            RESTfulResult = new
            {
                ResourceWasChanged = true,
                RefreshChildren = refreshChildren,
                RefreshParent = refreshParent,
                SelectIdentifiers = selectIdentifiers
            };
        }

        /// <summary>
        /// Sorts each dropped entry by the shape of its self link: field item, field, or
        /// controller. Fields and controllers are inserted as they are met. Field items are only
        /// recorded in the first loop and copied afterwards, into the items of the field nav stands
        /// on.
        /// </summary>
        public void DropNodes(ControllerNavigator nav, bool move, FieldValue[] controllerIdentifier, FieldValue[] fieldIdentifier, JArray data, HashSet<string> selectIdentifiers,
            HashSet<string> refreshParent, HashSet<string> refreshChildren)
        {
            List<string[]> fieldItems = new List<string[]>();
            foreach (var item in data)
            {
                string url = Convert.ToString(item.SelectToken("_links.self.href"));
                // The field-item pattern is tried first, because the plain field pattern would
                // also match such a link, taking "F/field-items/N" as the field name.
                var m = Regex.Match(url, "/controllers/(?'Controller'.+?)/fields/(?'FieldName'.+?)/field-items/(?'FieldItem'.+?)$");
                if (m.Success)
                {
                    string controller = m.Groups["Controller"].Value;
                    string fieldName = m.Groups["FieldName"].Value;
                    string fieldItem = m.Groups["FieldItem"].Value;
                    // Sources in this controller are read through nav. A source in another
                    // controller gets its own navigator, moved onto that controller's fields
                    // element.
                    var i = nav;
                    bool isCurrentController = controller.Equals(controllerIdentifier[0].Value);
                    bool isCurrentField = isCurrentController && fieldIdentifier != null && fieldName.Equals(fieldIdentifier[0].Value);
                    if (!isCurrentController)
                    {
                        i = new ControllerNavigator("c:fields", new FieldValue[] { new FieldValue("Controller", controller) }, null);
                        i.MoveNext();
                    }
                    // The XPath climbs to the data controller first, so it works wherever the
                    // navigator stands.
                    i.Select("ancestor::c:dataController/c:fields/c:field[@name='{0}']/c:items/c:item", fieldName);
                    int index = 0;
                    while (i.MoveNext())
                    {
                        // The link's last segment is a zero-based position: 0 matches the first
                        // item, 2 the third.
                        if (index.ToString() == fieldItem)
                        {
                            fieldItems.Add(new string[] { controller, fieldName, i.GetAttribute("value") });
                            // The source URL goes to refreshParent only when an item moves in from
                            // another field, because that field loses the item.
                            if (!move || isCurrentField)
                            {
                                break;
                            }
                            refreshParent.Add(url);
                            break;
                        }
                        index++;
                    }
                    i.EndSelect();
                }
                else
                {
                    m = Regex.Match(url, "/controllers/(?'Controller'.+?)/fields/(?'FieldName'.+?)$");
                    if (m.Success)
                    {
                        string controller = m.Groups["Controller"].Value;
                        string fieldName = m.Groups["FieldName"].Value;
                        var i = nav;
                        bool isCurrentController = controller.Equals(controllerIdentifier[0].Value);
                        if (!isCurrentController)
                        {
                            i = new ControllerNavigator("c:fields", new FieldValue[] { new FieldValue("Controller", controller) }, null);
                            i.MoveNext();
                        }
                        i.Select("ancestor::c:dataController/c:fields/c:field[@name='{0}']", fieldName);
                        string xml = String.Empty;
                        if (i.MoveNext())
                        {
                            xml = i.OuterXml;
                        }
                        // A field dropped from another controller is read but never deleted, even
                        // on a move.
                        if (move)
                        {
                            if (isCurrentController)
                            {
                                i.Delete();
                            }
                        }
                        i.EndSelect();
                        // Nothing is inserted when the source field was not found.
                        if (!String.IsNullOrEmpty(xml))
                        {
                            if (fieldIdentifier == null)
                            {
                                // Dropping on the collection refreshes its children. Dropping on a
                                // field refreshes the parent of that field.
                                refreshChildren.Add(Resource.SelfUrl);
                            }
                            else
                            {
                                refreshParent.Add(Resource.SelfUrl);
                            }
                            string value = fieldName;
                            string xpath = "ancestor::c:dataController/c:fields/c:field/@name";
                            // The check runs against the field names under nav's data controller.
                            // On a same-controller move the source element was deleted above, so
                            // its name is no longer among them.
                            xml = nav.EnsureUniqueIdentifier(xml, ref value, xpath);
                            selectIdentifiers.Add(value);
                            // Dropping on a field is logged as an Update. Dropping on the
                            // collection is logged as Move or Copy.
                            nav.Transaction = new StudioTransaction
                            {
                                Log = StudioLog.Controllers,
                                Kind = fieldIdentifier != null ? LogTransactionKind.Update : (move ? LogTransactionKind.Move : LogTransactionKind.Copy),
                                Controller = true,
                                Field = fieldIdentifier == null ? false : true
                            };
                            StudioLogValue[] values = new StudioLogValue[] {
                                new StudioLogValue { Name = "controller", Value = controller },
                                new StudioLogValue { Name = "field", Value = fieldName }
                            };
                            // On the collection the field is appended at the end. On a field it is
                            // inserted before that field.
                            if (fieldIdentifier == null)
                            {
                                nav.Append(xml, values);
                            }
                            else
                            {
                                nav.InsertBefore(xml, values);
                            }
                        }
                    }
                    else
                    {
                        // A dropped controller becomes a new field of type DataView, whose name
                        // and dataView controller attribute are the source controller's name.
                        m = Regex.Match(url, "/controllers/(?<Controller>.+?)$");
                        if (m.Success)
                        {
                            string controller = m.Groups["Controller"].Value;
                            ControllerNavigator cSource = new ControllerNavigator(".", new FieldValue[] { new FieldValue("Controller", controller) }, null);
                            string cSourceName = cSource.GetAttribute("name");
                            // ancestor-or-self finds the target data controller whether nav stands
                            // on it, on c:fields or on a field.
                            nav.SelectAndMoveNext("ancestor-or-self::c:dataController");
                            string cTargetName = nav.GetAttribute("name");
                            nav.EnsureElement("fields");
                            if (nav.SelectAndMoveNext("c:fields"))
                            {
                                string xml = String.Format("<field name=\"{0}\" type=\"DataView\" xmlns=\"urn:schemas-velsalia-com:data-aquarium\"><dataView controller=\"{0}\"/></field>",
                                    cSourceName);
                                string cSourceNameCopy = cSourceName;
                                // cSourceNameCopy receives the possibly changed name, which is
                                // used below to select and label the new field.
                                xml = nav.EnsureUniqueIdentifier(xml, ref cSourceNameCopy, "ancestor::c:dataController/c:fields/c:field/@name");
                                refreshChildren.Add(Resource.SelfUrl);
                                selectIdentifiers.Add(cSourceNameCopy);
                                nav.Transaction = new StudioTransaction
                                {
                                    Log = StudioLog.Controllers,
                                    Kind = LogTransactionKind.Move,
                                    Controller = true,
                                    Field = fieldIdentifier == null ? false : true
                                };
                                StudioLogValue[] values = new StudioLogValue[] {
                                    new StudioLogValue { Name = "controller", Value = controller }
                                };
                                nav.Append(xml, values);
                                if (nav.SelectAndMoveNext("c:field[@name='{0}']", cSourceNameCopy))
                                {
                                    // Underscores are removed before PrettyText builds the label.
                                    nav.SetAttribute("label", PrettyText(cSourceNameCopy.Replace("_", String.Empty)));
                                    nav.SelectAndMoveNext("c:dataView");
                                    string viewIdentifier = null;
                                    // When the source controller has a field whose items lookup
                                    // points at the target controller, that field becomes
                                    // filterFields, and the lookup's dataView becomes the view.
                                    // For example, dropping Orders onto Customers, where Orders
                                    // has CustomerID with items dataController Customers, sets
                                    // filterFields to CustomerID.
                                    if (cSource.SelectAndMoveNext("c:fields/c:field[c:items/@dataController='{0}']", cTargetName))
                                    {
                                        string filterFields = cSource.GetAttribute("name");
                                        if (!String.IsNullOrEmpty(filterFields))
                                        {
                                            nav.SetAttribute("filterFields", filterFields);
                                            if (cSource.SelectAndMoveNext("c:items"))
                                            {
                                                viewIdentifier = cSource.GetAttribute("dataView");
                                            }
                                            cSource.EndSelect();
                                        }
                                    }
                                    cSource.EndSelect();
                                    // Otherwise the view is the first source view whose type is
                                    // not Form. When none exists, no view attribute is set.
                                    if (String.IsNullOrEmpty(viewIdentifier))
                                    {
                                        if (cSource.SelectAndMoveNext("c:views/c:view[@type!='Form']"))
                                        {
                                            viewIdentifier = cSource.GetAttribute("id");
                                        }
                                        cSource.EndSelect();
                                    }
                                    if (!String.IsNullOrEmpty(viewIdentifier))
                                    {
                                        nav.SetAttribute("view", viewIdentifier);
                                    }
                                    // These EndSelect calls close, in reverse order, the dataView,
                                    // new field, fields and data controller selections opened
                                    // above.
                                    nav.EndSelect();
                                }
                                nav.EndSelect();
                            }
                            nav.EndSelect();
                            nav.EndSelect();
                        }
                    }
                }
            }
            // Recorded items are copied into the items element of the field nav stands on, which
            // is created when absent. Each item is found again by controller, field and value, and
            // a move deletes the source before appending. An item moved within its own field is
            // therefore deleted and re-appended, and it ends up last.
            if (fieldItems.Count > 0)
            {
                nav.EnsureElement("items");
                nav.SelectAndMoveNext("c:items");
                foreach (var item in fieldItems)
                {
                    string controller = item[0];
                    string fieldName = item[1];
                    string itemValue = item[2];
                    var i = nav;
                    bool isCurrentController = controller.Equals(controllerIdentifier[0].Value);
                    if (!isCurrentController)
                    {
                        i = new ControllerNavigator("c:fields", new FieldValue[] { new FieldValue("Controller", controller) }, null);
                        i.MoveNext();
                    }
                    string xml = String.Empty;
                    if (i.SelectAndMoveNext("ancestor::c:dataController/c:fields/c:field[@name='{0}']/c:items/c:item[@value='{1}']", fieldName, itemValue))
                    {
                        xml = i.OuterXml;
                        if (move)
                        {
                            i.Delete();
                        }
                    }
                    i.EndSelect();
                    if (!String.IsNullOrEmpty(xml))
                    {
                        // Runs before each append, for the field that receives the static item.
                        nav.ConfigureFieldAsStaticLookup();
                        nav.Append(xml);
                        nav.Transaction = new StudioTransaction
                        {
                            Log = StudioLog.Controllers,
                            Kind = move ? LogTransactionKind.Move : LogTransactionKind.Copy,
                            Controller = true,
                            Field = true
                        };
                        nav.Transaction.AddValue("controller", controller);
                        nav.Transaction.AddValue("field", fieldName);
                        nav.Transaction.AddValue("item", itemValue);
                        refreshChildren.Add(Resource.SelfUrl);
                    }
                }
                nav.EndSelect();
                // The select identifiers are the new items' zero-based positions, counted from
                // preceding siblings. Each item is found by value in the field named by the Fields
                // identifier.
                if (nav.SupportsLogging)
                {
                    foreach (var item in fieldItems)
                    {
                        if (nav.SelectAndMoveNext("ancestor::c:dataController/c:fields/c:field[@name='{0}']/c:items/c:item[@value='{1}']", fieldIdentifier[0].Value, item[2]))
                        {
                            selectIdentifiers.Add(Convert.ToString(nav.Iterator.Current.Evaluate("count(preceding-sibling::c:item)", nav.Resolver)));
                        }
                        nav.EndSelect();
                    }
                }
            }
        }
    }
}
