namespace PelneLia {
	/// <summary>
	/// Found by name and initialized by ApplicationServices.Initialize.
	/// </summary>
	public class AppFrameworkConfig {

		public void Initialize() {
			PelneLia.Handlers.BlobFactoryConfig.Initialize();
		}
	}
}
