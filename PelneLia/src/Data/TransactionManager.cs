using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace PelneLia.Data {
    public class TransactionManager {

        /// <summary>
        /// Executes the logged actions (ActionArgs with Controller and View) in order and stops at
        /// the first that fails. Answers the results of the actions that ran; the failed one, last,
        /// carries the error's message in Errors.
        /// </summary>
        public ActionResult[] Commit(JArray log) {
            List<ActionResult> results = new List<ActionResult>();
            DataControllerService service = new DataControllerService();
            foreach (JToken entry in log) {
                ActionResult result;
                try {
                    ActionArgs args = entry.ToObject<ActionArgs>();
                    result = service.Execute(ControllerUtilitiesBase.ValidateName(args.Controller), ControllerUtilitiesBase.ValidateName(args.View), args);
                }
                catch (Exception ex) {
                    result = new ActionResult();
                    result.Errors.Add(ex.Message);
                }
                results.Add(result);
                if (result.Errors.Count > 0)
                    break;
            }
            return results.ToArray();
        }
    }
}
