using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Xml.XPath;
using Newtonsoft.Json.Linq;
using PelneLia.Services.Rest;

namespace PelneLia.Data {
    /// <summary>
    /// The base of the handlers of the data controllers: runs their [Rule] methods and holds
    /// what the rules give back.
    /// </summary>
    public class BusinessRulesBase {

        private ActionArgs _arguments;

        private ActionResult _result;

        private bool _canceled;

        public DataTable ResultSet { get; set; }

        /// <summary>
        /// Rows as objects whose property names are field names.
        /// </summary>
        public IEnumerable ResultSetArray { get; set; }

        public object ResultSetObject { get; set; }

        public object RESTfulResult { get; set; }

        public RESTfulResource Resource {
            get { return RESTfulResource.Current; }
        }

        /// <summary>
        /// Stops the default write of the command; the rules still run.
        /// </summary>
        public void PreventDefault() {
            _canceled = true;
        }

        public object SelectFieldValue(string name) {
            FieldValue v = _arguments[name];
            return v == null ? null : v.Value;
        }

        public void UpdateFieldValue(string name, object value) {
            UpdateFieldValue(name, value, true);
        }

        /// <summary>
        /// Sets the action's value (added when missing) as modified or as its old and new value,
        /// and answers it in the result's Values.
        /// </summary>
        public void UpdateFieldValue(string name, object value, bool modified) {
            FieldValue v = _arguments[name];
            if (v == null) {
                v = new FieldValue(name);
                _arguments.Values = (_arguments.Values ?? new FieldValue[0]).Concat(new[] { v }).ToArray();
            }
            if (modified)
                v.Value = value;
            else {
                v.OldValue = value;
                v.NewValue = value;
                v.Modified = false;
            }
            if (_result != null) {
                _result.Values.RemoveAll(x => String.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
                _result.Values.Add(v);
            }
        }

        /// <summary>
        /// An instance of the controller's handler (BusinessRules when it names none).
        /// </summary>
        public static BusinessRulesBase Create(ControllerConfiguration config) {
            string handler = config.Handler;
            Type t = String.IsNullOrEmpty(handler) ? typeof(BusinessRules) : typeof(BusinessRulesBase).Assembly.GetType(handler, true);
            return (BusinessRulesBase)Activator.CreateInstance(t);
        }

        /// <summary>
        /// Runs, phase by phase (Before, Execute, After), the [Rule] methods whose rule id is a
        /// rule of the controller matching the command. The model is made from the action's values
        /// for the first method and handed to the next ones of its type. Returns the model.
        /// Exceptions of the rules reach the caller as they were thrown.
        /// </summary>
        public object Run(ControllerConfiguration config, ActionArgs args, ActionResult result) {
            _arguments = args;
            _result = result;
            object model = null;
            foreach (string phase in new[] { "Before", "Execute", "After" }) {
                XPathNodeIterator rules = config.Select("/c:dataController/c:businessRules/c:rule[@phase='{0}']", phase);
                while (rules.MoveNext()) {
                    XPathNavigator rule = rules.Current;
                    if (!IsMatch(rule.GetAttribute("commandName", String.Empty), rule.GetAttribute("commandArgument", String.Empty), args.CommandName, args.CommandArgument))
                        continue;
                    string id = rule.GetAttribute("id", String.Empty);
                    foreach (MethodInfo m in GetType().GetMethods()) {
                        if (!m.GetCustomAttributes(typeof(RuleAttribute), true).Any(a => ((RuleAttribute)a).Id == id))
                            continue;
                        Type t = m.GetParameters()[0].ParameterType;
                        if (!t.IsInstanceOfType(model))
                            model = CreateModel(t, args.Values);
                        try {
                            m.Invoke(this, new[] { model });
                        }
                        catch (TargetInvocationException ex) {
                            ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                        }
                    }
                }
            }
            if (result != null) {
                result.Canceled = _canceled;
                result.RESTfulResult = RESTfulResult ?? ResultSetObject;
            }
            return model;
        }

        /// <summary>
        /// The rule's commandName and commandArgument are case-insensitive regular expressions;
        /// an empty argument on either side matches any.
        /// </summary>
        private static bool IsMatch(string commandNameMatch, string commandArgumentMatch, string commandName, string commandArgument) {
            if (String.IsNullOrEmpty(commandName) || String.IsNullOrEmpty(commandNameMatch) || !Regex.IsMatch(commandName, commandNameMatch, RegexOptions.IgnoreCase))
                return false;
            return String.IsNullOrEmpty(commandArgumentMatch) || String.IsNullOrEmpty(commandArgument) || Regex.IsMatch(commandArgument, commandArgumentMatch, RegexOptions.IgnoreCase);
        }

        private static object CreateModel(Type t, FieldValue[] values) {
            object model = Activator.CreateInstance(t);
            BusinessObjectModel bom = model as BusinessObjectModel;
            if (values != null)
                foreach (FieldValue v in values) {
                    PropertyInfo p = t.GetProperty(v.Name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                    if (p != null && p.CanWrite && p.GetIndexParameters().Length == 0)
                        p.SetValue(model, ChangeType(v.Value, p.PropertyType), null);
                    if (bom != null)
                        bom.AssignFieldValue(v);
                }
            return model;
        }

        /// <summary>
        /// Converts a request value (JSON values and text included) to the property's type; other
        /// objects (streams, JSON objects) pass as they are when the type takes them.
        /// </summary>
        public static object ChangeType(object value, Type type) {
            JValue jv = value as JValue;
            if (jv != null)
                value = jv.Value;
            if (value == null || type.IsInstanceOfType(value))
                return value;
            if (type == typeof(string))
                return Convert.ToString(value, CultureInfo.InvariantCulture);
            Type t = Nullable.GetUnderlyingType(type) ?? type;
            if (t != type && value is string && ((string)value).Length == 0)
                return null;
            return Convert.ChangeType(value, t, CultureInfo.InvariantCulture);
        }
    }
}
