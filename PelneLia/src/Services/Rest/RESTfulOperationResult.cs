/*
 * Holds a fixed list of values handed to the base constructor and enumerates them in the order
 * given. The generic subclasses only fix how many values are passed, one, three or four, and type
 * each one by its parameter.
 */
using System.Collections;
using System.Collections.Generic;

namespace PelneLia.Services.Rest {
  /// <summary>
  /// The result of a custom command. It is enumerable, so JSON writes it as the array of its values.
  /// </summary>
  public abstract class RESTfulOperationResult : IEnumerable<object> {

    /// <summary>
    /// Set once by the constructor and never changed by this class.
    /// </summary>
    private object[] _values;

    protected RESTfulOperationResult(params object[] values) {
      _values = values;
    }

    public IEnumerator<object> GetEnumerator() {
      // The cast lets the array supply a generic enumerator.
      return ((IEnumerable<object>)_values).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return _values.GetEnumerator();
    }
  }

  public class RESTfulOperationResult<T1> : RESTfulOperationResult {
    public RESTfulOperationResult(T1 value1) : base(value1) { }
  }

  public class RESTfulOperationResult<T1, T2, T3> : RESTfulOperationResult {
    public RESTfulOperationResult(T1 value1, T2 value2, T3 value3) : base(value1, value2, value3) { }
  }

  public class RESTfulOperationResult<T1, T2, T3, T4> : RESTfulOperationResult {
    public RESTfulOperationResult(T1 value1, T2 value2, T3 value3, T4 value4) : base(value1, value2, value3, value4) { }
  }
}
