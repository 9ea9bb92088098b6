/*
 * Exposes hierarchy definitions to the client. The download rule writes a hierarchy's definition
 * text into its blob stream as UTF-8 and names the file after the hierarchy with a .json
 * extension. The select rule returns one row for each .yaml file in the studio hierarchies config
 * folder.
 */
using System.Linq;
using System.Text;
using System.Collections.Generic;
using PelneLia.Data;
using System.IO;
using PelneLia.Models;
using PelneLia.Handlers;
using System.Web;

namespace PelneLia.Rules {
  public class HierarchiesBusinessRules : SharedBusinessRules {
    [Rule("downloadDefinition")]
    public void downloadDefinitionImplementation(HierarchiesModel hiearchy) {
      this.PreventDefault();
      var stream = (Stream)hiearchy.Definition;
      var s = hiearchy.ReadDefinitionFieldValue();
      var bytes = Encoding.UTF8.GetBytes(s);

      stream.Write(bytes, 0, bytes.Length);

      BlobHandlerInfo.Current.ContentType = "application/json";
      BlobHandlerInfo.Current.FileName    = hiearchy.Name + ".json";
    }

    [Rule("beforeSelect")]
    public void beforeSelectImplementation(HierarchiesModel instance){
      var results = new List<object>();
      var path    = HttpContext.Current.Server.MapPath("~/config/studio/hierarchies");
      var files   = Directory.GetFiles(path, "*.yaml");

      foreach (var file in files) {
        var fileName = Path.GetFileNameWithoutExtension(file);

        // Only the file name is used here, so every row carries an empty JSON object "{}" as its
        // definition.
        results.Add(new { Name = fileName, Definition = "{}" });
      }

      this.ResultSetArray = results.ToArray();
    }
  }
}
