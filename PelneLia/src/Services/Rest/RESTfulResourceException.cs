using System;

namespace PelneLia.Services.Rest {
  /// <summary>
  /// A RESTful error: the API answers HttpCode with {"error": {"reason": Error, "message": Message}}.
  /// </summary>
  public class RESTfulResourceException : Exception {

    public RESTfulResourceException(string error, string message) : this(400, error, message) {
    }

    public RESTfulResourceException(int httpCode, string error, string message) : base(message) {
      HttpCode = httpCode;
      Error    = error;
    }

    public int HttpCode { get; private set; }

    public string Error { get; private set; }
  }
}
