/*
 * Checks a REST filter expression and rewrites it into a parameterized predicate. Initialize must
 * run before Execute, which applies four regex passes in a fixed order. Quoted strings become
 * numbered parameters, and identifiers are checked against the field map and keywords. Boolean
 * fields become comparisons with true, and contains/startsWith/endsWith become LIKE tests. The
 * rewritten text and the parameter dictionary it filled are stored in HttpContext items under keys
 * prefixed by the controller name.
 */
using System;
using System.Text.RegularExpressions;
using System.Web;
using System.Linq;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Xml.XPath;

namespace PelneLia.Services.Rest {
	public class FilterBuilder {

		public FilterBuilder Initialize(string filterExpression, RESTfulResource options) {
			_filterExpression = filterExpression;
			_options          = options;
			_fieldMap         = options.FieldMap;

			return this;
		}

		public static FilterBuilder Create() {
			return new FilterBuilder();
		}

		public void Execute() {
			if (string.IsNullOrEmpty(_filterExpression)) {
				return;
			}

			// Strings are lifted out first so that words inside quotes are never checked as field
			// names. An escaped quote does not end the string, so 'O\'Brien' yields the parameter
			// value O'Brien once the backslashes are removed. A quote left open runs to the end of
			// the text, and ReplaceStringConstants reports that case.
			_filterExpression = Regex.Replace(_filterExpression, @"(\')(.*?)((?<!\\)\'|$)", new MatchEvaluator(ReplaceStringConstants));
			_filterExpression = Regex.Replace(_filterExpression, @"(@FltrExpParam\d+|[a-zA-Z_]\w*)", new MatchEvaluator(CheckNames));
			_filterExpression = Regex.Replace(_filterExpression, @"(?<!@)(\w+)",                      new MatchEvaluator(ReplaceBooleans));
			// This pass runs last, so a quoted operand is already a parameter name. For example,
			// name contains 'ab' becomes (name like @FltrExpParam0) with the value %ab%, and code
			// startsWith 12 adds a new parameter with the value 12%.
			_filterExpression = Regex.Replace(_filterExpression, @"(\w+)\s+(contains|endsWith|startsWith)\s+(\S+)", new MatchEvaluator(ReplaceContains), RegexOptions.IgnoreCase);

			HttpContext.Current.Items[_options.ControllerName + "_FilterExpression"] = _filterExpression;
			HttpContext.Current.Items[_options.ControllerName + "_FilterParameters"] = _options.Parameters;
		}

		private string AddFilterExpressionParameter(object value) {
			var parameters = _options.Parameters;
			// The number comes from the current dictionary count, so with two parameters already
			// present the next name is @FltrExpParam2.
			var name = "@FltrExpParam" + parameters.Count;

			parameters.Add(name, value);
			
			return name;
		}

		private string ReplaceStringConstants(Match m) {
			if (string.IsNullOrEmpty(m.Groups[3].Value)) {
				RESTfulResource.ThrowError("invalid_argument", "Unclosed single quote in the '{0}' parameter.", _options.FilterParam);
			}

			// The spaces keep the parameter name apart from adjacent tokens.
			return " " + AddFilterExpressionParameter(m.Groups[2].Value.Replace("\\", string.Empty)) + " ";
		}

		private string ReplaceBooleans(Match m) {
			var name = m.Value;
			XPathNavigator node = null;

			if (_fieldMap.TryGetValue(name, out node) && node.GetAttribute("type", string.Empty) == "Boolean") {
				return string.Format("({0}={1})", name, AddFilterExpressionParameter(true));
			}

			return name;
		}

		private string ReplaceContains(Match m) {
			var fieldName   = m.Groups[1].Value;
			var predicate   = m.Groups[2].Value.ToLower();
			var valueToEval = m.Groups[3].Value;

			if (!_fieldMap.ContainsKey(fieldName)) {
				RESTfulResource.ThrowError(400, true, "invalid_argument", "Unexpected field '{0}' is specified in the '{1}' parameter.", fieldName, _options.FilterParam);
			}
			
			object parameterName = null;
			var valueExists   = _options.Parameters.TryGetValue(valueToEval, out parameterName);

			// An existing parameter is rewritten in place and reused, and wildcards are added only
			// when its value has no % yet.
			if (valueExists) {
				var value = _options.Parameters[valueToEval].ToString();

				if (!value.Contains("%")) {
					if (predicate == "contains") {
						value = string.Format("%{0}%", value);
					} else if (predicate == "startswith") {
						value = string.Format("{0}%", value);
					} else {
						value = string.Format("%{0}", value);
					}

					_options.Parameters[valueToEval] = value;
				}

				parameterName = valueToEval;
			} else {
				if (!valueToEval.Contains("%")) {
					if (predicate == "contains") {
						valueToEval = string.Format("%{0}%", valueToEval);
					} else if (predicate == "startswith") {
						valueToEval = string.Format("{0}%", valueToEval);
					} else {
						valueToEval = string.Format("%{0}", valueToEval);
					}
				}

				parameterName = AddFilterExpressionParameter(valueToEval);
			}

			return string.Format("({0} like {1})", fieldName, parameterName);
		}

		private string CheckNames(Match m) {
			var name = m.Value;
			
			// The identifier regex only matches @ followed by FltrExpParam and digits, so this
			// branch accepts only names already in the parameter dictionary.
			if (name.StartsWith("@")) {
				var parameters = _options.Parameters;

				if (!parameters.ContainsKey(name)) {
					RESTfulResource.ThrowError("invalid_argument", "Symbol '@' is not allowed in the '{0}' parameter.", _options.FilterParam);
				}
				else
				{
					return m.Value;
				}
			}

			// Names outside the field map are let through only if they match a keyword, compared
			// in lower case.
			if (!_fieldMap.ContainsKey(name)) {
				bool is_keyword = Array.IndexOf(Keywords, name.ToLower()) != -1;

				if (!is_keyword) {
					RESTfulResource.ThrowError(400, true, "invalid_argument", "Unexpected field '{0}' is specified in the '{1}' parameter.", name, _options.FilterParam);
				}
				else
				{
					return m.Value;
				}
			}

			return m.Value;
		}

		public static string[] Keywords = new string[] {
			"is", "null", "and", "not", "or", "contains", "startswith", "endswith", "has", "in"
		};

		RESTfulResourceConfiguration _options;
		ConfigDictionary _fieldMap;
		string           _filterExpression;
	}

}
