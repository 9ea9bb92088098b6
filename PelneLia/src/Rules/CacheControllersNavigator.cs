/*
 * Navigator over cached controller definitions. Every constructor passes true as the first base
 * argument, and logging is switched off.
 */
using PelneLia.Data;

namespace PelneLia.Rules {
    public class CacheControllersNavigator : ControllerNavigator {

        public CacheControllersNavigator(string xpath)
            : base(true, xpath, null, null) {
        }

        public CacheControllersNavigator(string xpath, FieldValue identifier)
            : base(true, xpath, new FieldValue[] { identifier }, null) {
        }

        public CacheControllersNavigator(string xpath, FieldValue[] identifier, string constraint)
            : base(true, xpath, identifier, constraint) {
        }

        public override bool SupportsLogging {
            get {
                return false;
            }
        }

        /// <summary>
        /// A child navigator for a named controller is the same type, keyed by one Controller field
        /// value with no constraint.
        /// </summary>
        public override ControllerNavigator NewNavigator(string controller, string xpath) {
            return new CacheControllersNavigator(xpath, new FieldValue[] { new FieldValue("Controller", controller) }, null);
        }
    }
}
