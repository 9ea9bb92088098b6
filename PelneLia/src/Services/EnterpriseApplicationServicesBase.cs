namespace PelneLia.Services {
	/// <summary>
	/// The enterprise services support every application feature.
	/// </summary>
	public class EnterpriseApplicationServicesBase : ApplicationServicesBase {

		public override bool Supports(ApplicationFeature feature) {
			return true;
		}
	}
}
