/*
 * Declares PageDropAction, StudioLog and LogTransactionKind, each numbered implicitly from 0, and
 * RenameResourceDelegate, which takes a list of strings and returns nothing.
 */
using PelneLia;
using System.Collections.Generic;
using System.Web;
using PelneLia;

namespace PelneLia.Rules
{
  #region PageDropAction

  public enum PageDropAction
  {
      Move,
      Copy,
      Before
  }
  #endregion

  #region RenameResourceDelegate

  public delegate void RenameResourceDelegate(List<string> location);
  #endregion

  #region StudioLog

  public enum StudioLog
  {
      Controllers,
      Application,
      Sync
  }
  #endregion

  #region LogTransactionKind

  public enum LogTransactionKind
  {
      Update,
      Insert,
      Delete,
      Rename,
      Before,
      After,
      Move,
      Copy,
      CopyRef,
      RenameRefs,
      DeleteRefs,
      Configure,
      MoveRefs,
      PasteAndMove,
      PasteAndCopy,
      MoveBefore,
      CopyBefore,
      /// <summary>
      /// The trailing comma after CopyAfter is allowed and adds no member; CopyAfter has the value
      /// 17.
      /// </summary>
      CopyAfter,
  }
  #endregion
}
