/*
 * Empty subclass that takes all behavior from EnterpriseApplicationServicesBase.
 */
namespace PelneLia.Services
{
    public class EnterpriseApplicationServices : EnterpriseApplicationServicesBase
    {
    }
}
