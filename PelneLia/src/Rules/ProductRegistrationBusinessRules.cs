/*
 * Gives the path of the studio settings file, resolved under the builder root from configuration
 * on each read.
 */
using System.IO;

namespace PelneLia.Rules {
    public class ProductRegistrationBusinessRules : SharedBusinessRules {

        /// <summary>
        /// The studio's settings file, {BuilderRoot}/studio.json.
        /// </summary>
        public static string StudioFileName {
            get {
                return Path.Combine(ProjectsBusinessRules.BuilderRoot, "studio.json");
            }
        }
    }
}
