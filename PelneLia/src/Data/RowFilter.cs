/*
 * Compiles a filter text into a predicate over rows held as name-to-value dictionaries. Parse
 * splits the text into tokens once. A recursive descent (Or over And over Factor) then walks the
 * tokens with one shared cursor and builds nested delegates. Parameter values are looked up during
 * that walk, so the returned delegate only reads row values when it is called. Compare and
 * CompareValues supply the test for each operator and the ordering of nulls, numbers and text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace PelneLia.Data {
    /// <summary>
    /// Evaluates a filter expression as FilterBuilder writes it on rows in memory:
    /// "F like @p" (% any text, _ one character, in any case), "F = @p" (also &lt;&gt;, !=, &lt;, &gt;,
    /// &lt;=, &gt;=), "F in (@p, ...)" (equal to one of them), "F is [not] null", and, or, not, parentheses.
    /// Operands are @parameters or numbers.
    /// </summary>
    public class RowFilter {

        /// <summary>
        /// Only checks the operator of a plain comparison; like and in are handled apart from this
        /// list.
        /// </summary>
        private static string[] Operators = new string[] { "=", "<>", "!=", "<", ">", "<=", ">=" };

        private List<string> _tokens;

        /// <summary>
        /// Index of the next unread token; Take, Next and Expect advance it, and every parse method
        /// shares it.
        /// </summary>
        private int _position;

        /// <summary>
        /// Read by Operand while parsing, not when rows are tested.
        /// </summary>
        private IDictionary<string, object> _parameters;

        public static Func<IDictionary<string, object>, bool> Parse(string expression, IDictionary<string, object> parameters) {
            // Unmatched characters such as spaces are skipped. The two-character operators come
            // before the single ones, so "<=" is one token rather than "<" and "=". A dotted name
            // like "a.b" or a decimal like "3.5" also stays one token.
            RowFilter filter = new RowFilter() {
                _tokens = Regex.Matches(expression, @"@\w+|\w+(\.\w+)?|<>|!=|<=|>=|[=<>(),]").Cast<Match>().Select(m => m.Value).ToList(),
                _parameters = parameters
            };
            Func<IDictionary<string, object>, bool> result = filter.Or();
            // Tokens left after a complete expression are an error: "A = @a B" stops at "B".
            if (filter._position < filter._tokens.Count)
                throw new Exception(String.Format("Unexpected '{0}' in the filter.", filter._tokens[filter._position]));
            return result;
        }

        /// <summary>
        /// Consumes the current token only when it equals the word in any case, so AND or Not are
        /// accepted; at the end of the tokens it answers false.
        /// </summary>
        private bool Take(string word) {
            if (_position < _tokens.Count && _tokens[_position].Equals(word, StringComparison.OrdinalIgnoreCase)) {
                _position++;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Unlike Take, consumes one token of any kind.
        /// </summary>
        private string Next() {
            if (_position >= _tokens.Count)
                throw new Exception("The filter ends too early.");
            return _tokens[_position++];
        }

        private void Expect(string word) {
            if (!Take(word))
                throw new Exception(String.Format("'{0}' is expected in the filter.", word));
        }

        private Func<IDictionary<string, object>, bool> Or() {
            Func<IDictionary<string, object>, bool> left = And();
            while (Take("or")) {
                // Copied into locals because a lambda closing over left itself would call its own
                // reassigned value and recurse without end.
                var l = left;
                var r = And();
                left = row => l(row) || r(row);
            }
            return left;
        }

        private Func<IDictionary<string, object>, bool> And() {
            Func<IDictionary<string, object>, bool> left = Factor();
            while (Take("and")) {
                var l = left;
                var r = Factor();
                left = row => l(row) && r(row);
            }
            return left;
        }

        private Func<IDictionary<string, object>, bool> Factor() {
            // not takes one factor only, so "not A = @a and B = @b" negates just the first
            // comparison.
            if (Take("not")) {
                var f = Factor();
                return row => !f(row);
            }
            if (Take("(")) {
                var f = Or();
                Expect(")");
                return f;
            }
            // Anything else starts a comparison, and its first token is used as the row key
            // exactly as written.
            string field = Next();
            if (Take("is")) {
                bool not = Take("not");
                Expect("null");
                // With is null, not is false and the test holds for a null value; with is not null
                // it holds for a non-null one. A field absent from the row counts as null.
                return row => (Value(row, field) == null) == !not;
            }
            // Lowercased so LIKE or In match in any case.
            string op = Next().ToLowerInvariant();
            if (op == "in") {
                Expect("(");
                List<object> values = new List<object>();
                do
                    values.Add(Operand(Next()));
                while (Take(","));
                Expect(")");
                // Each element is tested with =, so a null in the list matches a null field.
                return row => values.Any(v => Compare("=", Value(row, field), v));
            }
            string operand = Next();
            object value = Operand(operand);
            // This check comes after the operand is read, so an unknown operator is reported at
            // parse time rather than for each row.
            if (op != "like" && !Operators.Contains(op))
                throw new Exception(String.Format("Unknown operator '{0}' in the filter.", op));
            return row => Compare(op, Value(row, field), value);
        }

        private object Operand(string operand) {
            // A token starting with @ is replaced by the parameter of that exact name, @ included;
            // any other token stays literal text.
            return operand.StartsWith("@") ? _parameters[operand] : operand;
        }

        private static object Value(IDictionary<string, object> row, string field) {
            object v;
            row.TryGetValue(field, out v);
            JValue jv = v as JValue;
            // JSON values are unwrapped to their underlying value, so they compare like plain
            // values.
            return jv != null ? jv.Value : v;
        }

        public static bool Compare(string op, object left, object right) {
            // like is false whenever either side is null. The pattern is escaped first, then %
            // becomes .* and _ becomes ., so "a_c%" matches "ABC" and "abcde" but not "ac".
            // Singleline lets % span line breaks.
            if (op == "like")
                return left != null && right != null && Regex.IsMatch(Convert.ToString(left, CultureInfo.InvariantCulture),
                    "^" + Regex.Escape(Convert.ToString(right, CultureInfo.InvariantCulture)).Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            int c = CompareValues(left, right);
            switch (op) {
                case "=": return c == 0;
                case "<>":
                case "!=": return c != 0;
                case "<": return c < 0;
                case ">": return c > 0;
                case "<=": return c <= 0;
                case ">=": return c >= 0;
            }
            // Any other operator yields false rather than an error.
            return false;
        }

        /// <summary>
        /// Nulls first, numbers as numbers, anything else as text in any case.
        /// </summary>
        public static int CompareValues(object x, object y) {
            // Two nulls are equal (0) and a null alone sorts first: null against 5 gives -1, and 5
            // against null gives 1.
            if (x == null || y == null)
                return (x == null ? 0 : 1) - (y == null ? 0 : 1);
            string a = Convert.ToString(x, CultureInfo.InvariantCulture);
            string b = Convert.ToString(y, CultureInfo.InvariantCulture);
            double da, db;
            // Numbers are compared only when the two sides are not both strings and both texts
            // parse as numbers, so 10 against "9" gives a positive result. Two strings "10" and
            // "9" compare as text instead and give a negative one.
            if (!(x is string && y is string) && double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out da) && double.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out db))
                return da.CompareTo(db);
            return String.Compare(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
