using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml.XPath;
using PelneLia.Services.Rest;

namespace PelneLia.Data {
    /// <summary>
    /// The data services of the engine. A controller's rows are what its Select rules give; the
    /// item key, the filters, the sort and the paging are applied to them in memory.
    /// </summary>
    public partial class DataControllerService {

        public ViewPage GetPage(string controller, string view, PageRequest request) {
            ControllerConfiguration config = DataControllerBase.CreateConfigurationInstance(GetType(), controller);
            List<DataField> fields = GetFields(config);
            List<IDictionary<string, object>> rows = SelectRows(config, controller, request.Filter);
            rows = Sort(rows, request.SortExpression);
            ViewPage page = new ViewPage() {
                Controller = controller,
                Fields = fields,
                PageIndex = request.PageIndex
            };
            if (request.RequiresRowCount)
                page.TotalRowCount = rows.Count;
            IEnumerable<IDictionary<string, object>> pageRows = rows;
            if (request.PageSize > 0) {
                DataField key = fields.FirstOrDefault(f => f.IsPrimaryKey);
                if (request.SyncKey != null && request.SyncKey.Length > 0 && key != null) {
                    int index = rows.FindIndex(r => Convert.ToString(ValueOf(r, key.Name)) == Convert.ToString(request.SyncKey[0]));
                    if (index >= 0)
                        page.PageIndex = index / request.PageSize;
                }
                pageRows = rows.Skip(page.PageIndex * request.PageSize).Take(request.PageSize);
            }
            page.Rows = pageRows.Select(r => fields.Select(f => ValueOf(r, f.Name)).ToArray()).ToList();
            return page;
        }

        public ViewPage[] GetPageList(PageRequest[] requests) {
            return requests.Select(r => GetPage(ControllerUtilitiesBase.ValidateName(r.Controller), ControllerUtilitiesBase.ValidateName(r.View), r)).ToArray();
        }

        /// <summary>
        /// The distinct values of the field in the filtered rows, sorted.
        /// </summary>
        public object[] GetListOfValues(string controller, string view, DistinctValueRequest request) {
            ControllerConfiguration config = DataControllerBase.CreateConfigurationInstance(GetType(), controller);
            IEnumerable<object> values = SelectRows(config, controller, request.Filter).Select(r => ValueOf(r, request.FieldName)).Distinct().OrderBy(v => v, Comparer<object>.Create(RowFilter.CompareValues));
            if (request.MaximumValueCount > 0)
                values = values.Take(request.MaximumValueCount);
            return values.ToArray();
        }

        /// <summary>
        /// At most count distinct values of the field named by the context key
        /// "Controller,View,FieldName" that start with the prefix (in any case).
        /// </summary>
        public string[] GetCompletionList(string prefixText, int count, string contextKey) {
            string[] context = contextKey.Split(',');
            string controller = ControllerUtilitiesBase.ValidateName(context[0]);
            ControllerConfiguration config = DataControllerBase.CreateConfigurationInstance(GetType(), controller);
            return SelectRows(config, controller, null).Select(r => Convert.ToString(ValueOf(r, context[2])))
                .Where(v => !String.IsNullOrEmpty(v) && v.StartsWith(prefixText ?? String.Empty, StringComparison.OrdinalIgnoreCase))
                .Distinct().OrderBy(v => v, StringComparer.OrdinalIgnoreCase).Take(count).ToArray();
        }

        /// <summary>
        /// Runs the controller's rules matching the command; the key that they gave the model is the
        /// action's (and in the result's Values when it changed). The error of a rule goes into the
        /// result's Errors, except a RESTfulResourceException, which the REST API answers with its
        /// own status. There is no database, so the default write (unless prevented) changes nothing.
        /// </summary>
        public ActionResult Execute(string controller, string view, ActionArgs args) {
            ControllerConfiguration config = DataControllerBase.CreateConfigurationInstance(GetType(), controller);
            ActionResult result = new ActionResult();
            try {
                BusinessRulesBase rules = BusinessRulesBase.Create(config);
                object model = rules.Run(config, args, result);
                // the rules write the key they chose (a new item's, a unique one) back to the model
                DataField key = GetFields(config).FirstOrDefault(f => f.IsPrimaryKey);
                PropertyInfo p = model == null || key == null ? null : model.GetType().GetProperty(key.Name);
                object id = p == null ? null : p.GetValue(model, null);
                if (id != null && (args[key.Name] == null || Convert.ToString(args[key.Name].Value) != Convert.ToString(id)))
                    rules.UpdateFieldValue(key.Name, id);
            }
            catch (Exception ex) {
                if (ex is RESTfulResourceException)
                    throw;
                result.Errors.Add(ex.Message);
            }
            return result;
        }

        public ActionResult[] ExecuteList(ActionArgs[] requests) {
            return requests.Select(a => Execute(ControllerUtilitiesBase.ValidateName(a.Controller), ControllerUtilitiesBase.ValidateName(a.View), a)).ToArray();
        }

        private static List<DataField> GetFields(ControllerConfiguration config) {
            List<DataField> fields = new List<DataField>();
            XPathNodeIterator iterator = config.Select("/c:dataController/c:fields/c:field");
            while (iterator.MoveNext())
                fields.Add(new DataField() {
                    Name = iterator.Current.GetAttribute("name", String.Empty),
                    IsPrimaryKey = iterator.Current.GetAttribute("isPrimaryKey", String.Empty) == "true"
                });
            return fields;
        }

        private static object ValueOf(IDictionary<string, object> row, string field) {
            object v;
            return field != null && row.TryGetValue(field, out v) ? v : null;
        }

        /// <summary>
        /// The rows of the Select rules (ResultSet, ResultSetArray, else the model the rules filled),
        /// narrowed to the REST item key, the resource's Filter (a tree listing), the filter that
        /// FilterBuilder stored in the request items and the page request's filter.
        /// </summary>
        private List<IDictionary<string, object>> SelectRows(ControllerConfiguration config, string controller, string[] filter) {
            List<DataField> fields = GetFields(config);
            BusinessRulesBase rules = BusinessRulesBase.Create(config);
            object model = rules.Run(config, new ActionArgs() { CommandName = "Select" }, null);
            List<IDictionary<string, object>> rows = new List<IDictionary<string, object>>();
            if (rules.ResultSet != null)
                foreach (DataRow dr in rules.ResultSet.Rows) {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    foreach (DataColumn c in rules.ResultSet.Columns)
                        row[c.ColumnName] = dr.IsNull(c) ? null : dr[c];
                    rows.Add(row);
                }
            else if (rules.ResultSetArray != null)
                foreach (object item in rules.ResultSetArray)
                    rows.Add(ToRow(item));
            else if (model != null)
                rows.Add(ToRow(model));
            DataField key = fields.FirstOrDefault(f => f.IsPrimaryKey);
            FieldValue[] identifier = RESTfulResource.Current.LookupNavigationIdentifier(config.ControllerName);
            if (identifier != null && key != null)
                rows = rows.Where(r => Convert.ToString(ValueOf(r, key.Name)) == Convert.ToString(identifier[0].Value)).ToList();
            if (config.ControllerName == RESTfulResource.Current.ControllerName)
                foreach (FieldValue v in RESTfulResource.Current.Filter)
                    rows = rows.Where(r => Convert.ToString(ValueOf(r, v.Name)) == Convert.ToString(v.Value)).ToList();
            string expression = HttpContext.Current.Items[controller + "_FilterExpression"] as string;
            if (!String.IsNullOrEmpty(expression)) {
                Func<IDictionary<string, object>, bool> match = null;
                try {
                    match = RowFilter.Parse(expression, HttpContext.Current.Items[controller + "_FilterParameters"] as IDictionary<string, object>);
                }
                catch (Exception ex) {
                    // a filter that the engine cannot evaluate is the request's error
                    RESTfulResource.ThrowError("invalid_argument", ex.Message);
                }
                rows = rows.Where(match).ToList();
            }
            if (filter != null)
                foreach (string f in filter) {
                    int colon = f.IndexOf(':');
                    string name = f.Substring(0, colon);
                    string value = f.Substring(colon + 1);
                    if (value.StartsWith("="))
                        value = value.Substring(1);
                    string op = value.Contains("%") ? "like" : "=";
                    rows = rows.Where(r => RowFilter.Compare(op, ValueOf(r, name), value)).ToList();
                }
            return rows;
        }

        /// <summary>
        /// An object's readable properties by name.
        /// </summary>
        private static IDictionary<string, object> ToRow(object item) {
            var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (PropertyInfo p in item.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
                if (p.CanRead && p.GetIndexParameters().Length == 0)
                    row[p.Name] = p.GetValue(item, null);
            return row;
        }

        /// <summary>
        /// Sorts by "Field [asc|desc], ...".
        /// </summary>
        private static List<IDictionary<string, object>> Sort(List<IDictionary<string, object>> rows, string sortExpression) {
            if (String.IsNullOrEmpty(sortExpression))
                return rows;
            IComparer<object> comparer = Comparer<object>.Create(RowFilter.CompareValues);
            IOrderedEnumerable<IDictionary<string, object>> sorted = null;
            foreach (string part in sortExpression.Split(',')) {
                string[] s = part.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (s.Length == 0)
                    continue;
                string name = s[0];
                bool desc = s.Length > 1 && s[1].Equals("desc", StringComparison.OrdinalIgnoreCase);
                Func<IDictionary<string, object>, object> key = r => ValueOf(r, name);
                if (sorted == null)
                    sorted = desc ? rows.OrderByDescending(key, comparer) : rows.OrderBy(key, comparer);
                else
                    sorted = desc ? sorted.ThenByDescending(key, comparer) : sorted.ThenBy(key, comparer);
            }
            return sorted == null ? rows : sorted.ToList();
        }
    }
}
