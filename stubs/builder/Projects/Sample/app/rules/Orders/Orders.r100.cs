// Stand-in: the code file of the Orders controller's Code rule r100.
using PelneLia.Data;

namespace Sample.Rules
{
    public partial class OrdersBusinessRules : Sample.Data.BusinessRules
    {
        [Rule("r100")]
        public void r100Implementation(OrdersModel instance)
        {
        }
    }
}
