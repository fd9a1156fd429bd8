/*
 * Signs a user in from posted credentials, sends a chosen menu entry on to its page, or otherwise
 * renders the menu into lblMenu. One connection serves the queries in turn: the credential check,
 * the CONTROLMASTER lookup, the permitted reports, then the ten newest recent reports. Session
 * values set at sign-in feed the later queries and the menu heading. An OdbcException is logged,
 * and lblMenu is then left unset.
 */
using System;
using System.Configuration;
using System.Data.Odbc;
using System.Text;
using System.Web;

namespace prjZalbeNo
{
    public partial class Menu : System.Web.UI.Page
    {
        GenClass genObj = new GenClass();
        Export exp = new Export();

        protected void Page_Load(object sender, EventArgs e)
        {
            OdbcConnection conn = new OdbcConnection(ConfigurationManager.AppSettings["ConnectionString"]);
            try
            {
                conn.Open();
                if (Request.Form["LoginId"] != null)
                {
                    OdbcCommand cmdUser = new OdbcCommand("select Id, Name, DivisionId from UserMaster where LoginId = ? and Password = ?", conn);
                    cmdUser.Parameters.Add(new OdbcParameter("LoginId", OdbcType.VarChar)).Value = Request.Form["LoginId"];
                    cmdUser.Parameters.Add(new OdbcParameter("Password", OdbcType.VarChar)).Value = Request.Form["Password"];
                    OdbcDataReader user = cmdUser.ExecuteReader();
                    // No matching row means the credentials are wrong. Response.Redirect ends the
                    // request here, so the session values below are set only for a match.
                    if (!user.Read())
                        Response.Redirect("DynamicLogin.html");

                    Session["LoginId"] = Request.Form["LoginId"];
                    Session["UserId"] = user["Id"].ToString();
                    Session["UserName"] = user["Name"].ToString();
                    Session["SelDevision"] = user["DivisionId"].ToString();
                    Session["CompName"] = genObj.getLabelName("COMPANYNAME");
                    Session["ExcelFileExtension"] = genObj.getLabelName("EXCELFILEEXTENSION");
                    user.Close();
                }
                // Covers requests that neither posted credentials now nor signed in earlier.
                if (Session["LoginId"] == null)
                    Response.Redirect("DynamicLogin.html");

                // A menu link carries a CONTROLMASTER Id, and the matching row's Url is where the
                // user is sent, with its SubMenu kept in the session. An unknown Id falls through
                // and the menu is rendered instead. A non-numeric Id makes int.Parse throw, which
                // the OdbcException handler does not catch.
                if (Request.QueryString["Id"] != null)
                {
                    OdbcCommand cmdControl = new OdbcCommand("select Url, SubMenu from CONTROLMASTER where Id = ?", conn);
                    cmdControl.Parameters.Add(new OdbcParameter("Id", OdbcType.Int)).Value = int.Parse(Request.QueryString["Id"]);
                    OdbcDataReader control = cmdControl.ExecuteReader();
                    if (control.Read())
                    {
                        Session["SubMenu"] = control["SubMenu"].ToString();
                        Response.Redirect(control["Url"].ToString());
                    }
                    control.Close();
                }

                StringBuilder menu = new StringBuilder("<h3>" + Session["CompName"] + "</h3><h4>Reports</h4>");
                // Access rows are matched against the session's LoginId, and entries are sorted by
                // name. Each entry links back to this page with its Id.
                OdbcCommand cmdPages = new OdbcCommand("select CONTROLMASTER.Id, CONTROLMASTER.Name from CONTROLMASTER, CONTROLACCESSRIGHTS where CONTROLMASTER.Id = CONTROLACCESSRIGHTS.ControlId and CONTROLACCESSRIGHTS.UserId = ? order by CONTROLMASTER.Name", conn);
                cmdPages.Parameters.Add(new OdbcParameter("UserId", OdbcType.VarChar)).Value = (string)Session["LoginId"];
                OdbcDataReader pages = cmdPages.ExecuteReader();
                while (pages.Read())
                    menu.Append("<a href=\"Menu.aspx?Id=" + pages["Id"] + "\">" + pages["Name"] + "</a><br />");
                pages.Close();

                menu.Append("<h4>Recent Reports</h4>");
                // Joining on the report name supplies each entry's page Url, and ordering by Id
                // descending puts the newest report first.
                OdbcCommand cmdRecent = new OdbcCommand("select top 10 RecentReport.Id, RecentReport.ProcedureName, RecentReport.ReportName, RecentReport.ReportDate, RecentReport.criteria, CONTROLMASTER.Url from RecentReport, CONTROLMASTER where CONTROLMASTER.Name = RecentReport.ReportName and RecentReport.UserId = ? order by RecentReport.Id desc", conn);
                cmdRecent.Parameters.Add(new OdbcParameter("UserId", OdbcType.VarChar)).Value = (string)Session["UserId"];
                OdbcDataReader recent = cmdRecent.ExecuteReader();
                // The link is Url?DisplayRecent=ProcedureName_Id; for example, procedure prX with
                // Id 7 gives ?DisplayRecent=prX_7. The criteria are HTML-encoded, so & shows as
                // &amp;.
                while (recent.Read())
                    menu.Append("<a href=\"" + recent["Url"] + "?DisplayRecent=" + recent["ProcedureName"] + "_" + recent["Id"] + "\">" + recent["ReportName"] + " " + recent["ReportDate"] + " " + HttpUtility.HtmlEncode(recent["criteria"].ToString()) + "</a><br />");
                recent.Close();
                lblMenu.Text = menu.ToString();
            }
            catch (OdbcException ex)
            {
                exp.WriteToLog("Menu.aspx.cs :Page_Load ", ex.ToString());
            }
            finally
            {
                // Closes the shared connection on every path, including when a Response.Redirect
                // ends the request inside the try block.
                conn.Close();
            }
        }
    }
}
