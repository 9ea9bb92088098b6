/*
 * Identity for unauthenticated callers: authentication type "None", not authenticated, empty name.
 */
using System.Security.Principal;

namespace PelneLia.Services
{
	public class AnonymousUserIdentity : IIdentity
	{
		string IIdentity.AuthenticationType => "None";

		bool IIdentity.IsAuthenticated => false;

		string IIdentity.Name => string.Empty;
	}
}
