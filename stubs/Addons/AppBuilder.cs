// Stand-in: an add-on of the kind ApplicationServices.Initialize loads (VelsaLia.Addons.{Name}, assembly
// addon.{Name}), so that /_invoke/addon runs. It answers what it was given.
using Newtonsoft.Json.Linq;
using PelneLia.Data;

namespace VelsaLia.Addons
{
    public class AppBuilder
    {
        public object Invoke(DataControllerService service, string method, JToken args)
        {
            var result = new JObject();
            result["addon"] = "AppBuilder";
            result["method"] = method;
            result["args"] = args;
            return result;
        }
    }
}
