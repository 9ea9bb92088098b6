using System;
using Newtonsoft.Json.Linq;
using PelneLia.Data;
using PelneLia.Models;
using PelneLia.Services;

namespace PelneLia.VelsaLia {
	/// <summary>
	/// Hands the product registration (the fields of ProductRegistrationDataField) to the builder
	/// as the installer action "register". No key is made or checked here.
	/// </summary>
	public class AppBuilderRegServiceRequestHandler : ServiceRequestHandler {

		public override object HandleRequest(DataControllerService service, JObject args) {
			var registration = new JObject();
			foreach (var field in Enum.GetNames(typeof(ProductRegistrationDataField))) {
				// the builder's names are camel case, as studio.json's "activationCode"
				var name = char.ToLowerInvariant(field[0]) + field.Substring(1);
				var value = args[name] ?? args[field];
				if (value != null)
					registration[name] = value;
			}
			ApplicationServices.SendInstallerAction("register", registration);
			return registration;
		}
	}
}
