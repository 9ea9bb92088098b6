/*
 * Concrete handler adding nothing to V2ServiceRequestHandlerBase beyond a parameterless
 * constructor calling the base.
 */
using System.Web;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace PelneLia.Services.Rest {
  public class V2ServiceRequestHandler : V2ServiceRequestHandlerBase {
    public V2ServiceRequestHandler() : base() { }
  }

}
