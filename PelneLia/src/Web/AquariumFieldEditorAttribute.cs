/*
 * Marker attribute with no members beyond a parameterless constructor.
 */
using System;
using System.Web.UI;

namespace PelneLia.Web {

    public class AquariumFieldEditorAttribute : Attribute {

        public AquariumFieldEditorAttribute() {
        }
    }
}
