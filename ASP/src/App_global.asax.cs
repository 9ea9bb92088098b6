/*
 * Defines the application class's constructor, which sets a static flag the first time an instance
 * is built, and a factory method that returns a new instance.
 */
using System.Diagnostics;

namespace ASP
{
    public partial class global_asax : System.Web.HttpApplication
    {
        private static bool __initialized;

        [DebuggerNonUserCode()]
        public global_asax()
        {
            // The flag is static, so it stays true for every later instance in the same app
            // domain.
            if (!__initialized)
            {
                __initialized = true;
            }
        }
    }
}

namespace __ASP
{
    internal class FastObjectFactory_app_global_asax
    {
        private FastObjectFactory_app_global_asax()
        {
        }
        private static object Create_ASP_global_asax()
        {
            return new ASP.global_asax();
        }
    }
}
