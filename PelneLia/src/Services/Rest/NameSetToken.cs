/*
 * Names token kinds: name, brackets, comma, end of input and unknown; Unknown is 0.
 */
using System.Web;

namespace PelneLia.Services.Rest
{
  #region NameSetToken

  public enum NameSetToken
  {
    Unknown,
    Name,
    LeftBracket,
    RightBracket,
    Comma,
    Eof
  }
  #endregion
}
