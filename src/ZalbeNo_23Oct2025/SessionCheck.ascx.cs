/*
 * Sends any request that has no signed-in LoginId to a login page.
 */
using System;
using System.Configuration;

namespace prjZalbeNo
{
    public partial class SessionCheck : System.Web.UI.UserControl
    {
        public void Redirect()
        {
            if (Session["LoginId"] == null)
            {
                // A missing IsOktaLogin setting converts to false, which chooses
                // DynamicLogin.html.
                if (Convert.ToBoolean(ConfigurationManager.AppSettings["IsOktaLogin"]))
                    Response.Redirect("DefaultOkta.aspx");
                else
                    Response.Redirect("DynamicLogin.html");
            }
        }
    }
}
