/*
 * Routes application start, end and error events and session start and end events to matching
 * static calls on ApplicationServicesBase, and exposes the current request's profile.
 */
using PelneLia.Services;
using System;

namespace ASP
{
    public partial class global_asax : System.Web.HttpApplication
    {
        private void Application_Start(object sender, EventArgs e)
        {
            ApplicationServicesBase.Start();
        }

        private void Application_End(object sender, EventArgs e)
        {
            ApplicationServicesBase.Stop();
        }

        private void Application_Error(object sender, EventArgs e)
        {
            ApplicationServicesBase.Error();
        }

        private void Session_Start(object sender, EventArgs e)
        {
            ApplicationServicesBase.SessionStart();
        }

        private void Session_End(object sender, EventArgs e)
        {
            ApplicationServicesBase.SessionStop();
        }

        protected System.Web.Profile.DefaultProfile Profile
        {
            get
            {
                // The cast throws InvalidCastException if the context's profile is not a
                // DefaultProfile.
                return (System.Web.Profile.DefaultProfile)this.Context.Profile;
            }
        }
    }
}
