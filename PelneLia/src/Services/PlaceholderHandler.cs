/*
 * Empty subclass; all behavior comes from PlaceholderHandlerBase.
 */
using System.Web;

namespace PelneLia.Services
{
	public class PlaceholderHandler : PlaceholderHandlerBase
	{
	}
}
