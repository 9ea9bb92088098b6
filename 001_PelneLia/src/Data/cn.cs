using System.Collections;

namespace PelneLia.Rules {
    /// <summary>
    /// A row of two values. The engine gives a row's values to the controller's fields in their
    /// order, so for Hierarchies (fields Name, Definition) cn(name, "{}") is Name=name, Definition="{}".
    /// </summary>
    public class cn<T1, T2> : IEnumerable {

        public cn(T1 value1, T2 value2) {
            Value1 = value1;
            Value2 = value2;
        }

        public T1 Value1 { get; set; }

        public T2 Value2 { get; set; }

        public IEnumerator GetEnumerator() {
            yield return Value1;
            yield return Value2;
        }
    }
}
