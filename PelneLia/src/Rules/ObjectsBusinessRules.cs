/*
 * Serves an objects list and definition downloads: one rule writes an object's definition text as
 * UTF-8 JSON into the stream held in its Definition field, and the other builds the select result
 * from the names of the YAML files in a configured folder.
 */
using PelneLia.Data;
using PelneLia.Handlers;
using PelneLia.Models;

using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace PelneLia.Rules
{
  public class ObjectsBusinessRules : SharedBusinessRules
  {
    [Rule("downloadDefinition")]
    public void downloadDefinitionImplementation(ObjectsModel obj)
    {
      PreventDefault();
      // Here Definition holds the output stream, so the cast throws if it holds some other
      // non-null value.
      var outputStream = (Stream)obj.Definition;
      var text = obj.ReadDefinitionFieldValue();
      var bytes = Encoding.UTF8.GetBytes(text);
      outputStream.Write(bytes, 0, bytes.Length);
      BlobHandlerInfo.Current.ContentType = "application/json";
      BlobHandlerInfo.Current.FileName = $"{obj.Name}.json";
    }

    [Rule("beforeSelect")]
    public void beforeSelectImplementation(ObjectsModel instance)
    {
      var list = new List<object>();
      var dir = System.Web.HttpContext.Current.Server.MapPath("~/config/studio/objects");
      foreach(var fileName in Directory.GetFiles(dir, "*.yaml"))
      {
        var objectName = Path.GetFileNameWithoutExtension(fileName);
        // The Name is the file name without its extension, so "order.yaml" lists as "order".
        list.Add(new {Name = objectName, Definition = "{}"});
      }

      // Every listed object gets the definition "{}" rather than its file contents.
      ResultSetArray = list.ToArray();
    }
  }
}
