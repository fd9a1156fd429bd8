/*
 * Serves a year-to-date availability report page. On every request Page_Load checks the signed-in
 * user's right to this page's URL and opens an ODBC connection. On first load it also fills the
 * executive list and may replay a saved report. btnGenerate_Click runs the stored procedure
 * prYTDAvailability, using either a replayed parameter string or the executive, brand, customer
 * class and previous-year choices, records the run through genObj, keeps the DataSet in
 * Session["ds"] and shows it as HTML built by Export_To_Excel. btnExportExcel_Click rebuilds that
 * HTML from the session DataSet with a title and criteria line, writes it to a file through exp
 * and opens it in a new window, while choosing an executive reloads the customer class and brand
 * lists for that user.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Odbc;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.IO;
using System.Text;
using System.Data.Sql;

namespace prjZalbeNo
{
    public partial class YTDAvailability : System.Web.UI.Page
    {
        /// <summary>
        /// Connection for the page's report queries, created and opened in every Page_Load and
        /// closed in its finally block; ddlUser_SelectedIndexChanged reopens it, and in
        /// btnGenerate_Click the adapter's Fill opens it when it is closed.
        /// </summary>
        OdbcConnection conn;
        string connectionString;
        /// <summary>
        /// Starts as Session["UserId"] and is replaced by the chosen executive's Id in
        /// btnGenerate_Click and ddlUser_SelectedIndexChanged; it is the user passed to the stored
        /// procedure and to the list queries.
        /// </summary>
        string UserId;
        string strSelDivision;
        int FirstMonth;
        OdbcConnection conUrl;
        OdbcCommand cmdUrl;
        OdbcCommand cm;
        /// <summary>
        /// Filled with the executive list on first load; btnGenerate_Click replaces it with a fresh
        /// DataSet before running the report.
        /// </summary>
        DataSet ds = new DataSet();
        String reportHtml = "";
        GenClass genObj = new GenClass();
        Export exp = new Export();
        string colGroup = "";
        string tempString = "";
        string execStmt = "";
        /// <summary>
        /// Readable criteria text built up with += in btnGenerate_Click; a new page object is
        /// created for each request, so it begins empty each time.
        /// </summary>
        string execStmtCriteria = "";
        /// <summary>
        /// Quoted, comma-separated parameter string of a saved report, set only when Page_Load
        /// replays one from the DisplayRecent query value; a non-empty value makes
        /// btnGenerate_Click use it instead of the dropdowns.
        /// </summary>
        string RecentReportParameter = "";
        /// <summary>
        /// Read from AppSettings when the page object is created; it chooses which login page a
        /// failed access check redirects to.
        /// </summary>
        Boolean _IsOktaLogin = Convert.ToBoolean(ConfigurationManager.AppSettings["IsOktaLogin"]);

        protected void ucId_Init(object sender, EventArgs e)
        {
            // Runs as the ucId control initialises, which is before Page_Load; the page only
            // forwards to that control's Redirect method.
            ucId.Redirect();
        }

        protected void Page_Load(object sender, EventArgs e)
        {

            //11Jul2023(S): security
            try
            {
                // The access check uses its own connection, conUrl, separate from conn, which the
                // report code below uses.
                conUrl = new OdbcConnection(ConfigurationManager.AppSettings["ConnectionString"]);
                String url = HttpContext.Current.Request.Url.AbsolutePath;
                if (conUrl.State == System.Data.ConnectionState.Closed)
                    conUrl.Open();

                // Returns a row only when the signed-in LoginId holds a CONTROLACCESSRIGHTS entry
                // for the first CONTROLMASTER row whose Url matches this page; the parameters bind
                // by position to the two ? markers, UserId first.
                String strsql = "select CONTROLMASTER.* from CONTROLMASTER, CONTROLACCESSRIGHTS where CONTROLMASTER.Id = CONTROLACCESSRIGHTS.ControlId and UserId = ? and CONTROLACCESSRIGHTS.ControlId = (select top 1 Id from CONTROLMASTER where Url = ?)";
                cm = new OdbcCommand(strsql, conUrl);
                cm.Parameters.Add(new OdbcParameter("UserId", OdbcType.VarChar)).Value = (string)Session["LoginId"];
                // Slashes are removed from the request path before matching, so
                // "/YTDAvailability.aspx" is looked up as "YTDAvailability.aspx" and
                // "/app/YTDAvailability.aspx" as "appYTDAvailability.aspx".
                cm.Parameters.Add(new OdbcParameter("Url", OdbcType.VarChar)).Value = url.Replace("/", "");

                cmdUrl = new OdbcCommand("select Id from CONTROLMASTER where Url = ?", conUrl);
                cmdUrl.Parameters.Add(new OdbcParameter("Url", OdbcType.VarChar)).Value = url.Replace("/", "");
                // Access is refused only when the page is registered in CONTROLMASTER but the user
                // has no right to it; a URL with no CONTROLMASTER row lets every user through.
                if (cm.ExecuteScalar() == null && cmdUrl.ExecuteScalar() != null)
                {
                    conUrl.Close();
                    // Redirect with false does not end the response by itself; CompleteRequest
                    // skips the rest of the ASP.NET pipeline and Response.End stops this page from
                    // running further.
                    Response.Redirect("Menu.aspx", false);
                    Context.ApplicationInstance.CompleteRequest();
                    Response.End();
                }
                conUrl.Close();

                exp.WriteToLog("YTDAvailability.aspx.cs :Page Load ", "");
            }
            catch (Exception epa) when (!(epa is System.Threading.ThreadAbortException))
            {
                
                // Reached for any failure in the check other than the thread abort that
                // Response.End can raise, which the exception filter lets pass; a failed database
                // connection, for example, sends the user to the login page chosen by
                // _IsOktaLogin.
                if (_IsOktaLogin)
                    Response.Redirect("DefaultOkta.aspx");
                else
                    Response.Redirect("DynamicLogin.html");

                exp.WriteToLog("YTDAvailability.aspx.cs :Page Load ", epa.ToString());
            }
           try
            {

                // Disables the button in the browser on click to block repeat submits; a disabled
                // button is not posted, so the added postback call is what still raises the server
                // click event.
                btnGenerate.Attributes.Add("onclick", "this.disabled=true;" + ClientScript.GetPostBackEventReference(btnGenerate, ""));

                btnExportExcel.Attributes.Add("onclick", "this.disabled=true;" + ClientScript.GetPostBackEventReference(btnExportExcel, ""));

                DateTime mydate = System.DateTime.Today;
                exp.WriteToLog("YTDAvailability.aspx.cs :Page_Load ", mydate.ToString());

                // A missing session value leaves strSelDivision null rather than empty.
                strSelDivision = (string)Session["SelDevision"];

                connectionString = ConfigurationManager.AppSettings["ConnectionString"];
              
                conn = new OdbcConnection(ConfigurationManager.AppSettings["ConnectionString"]);
                UserId = (string)Session["UserId"];

                conn.Open();

                OdbcCommand cmd_settings;
                cmd_settings = new OdbcCommand("select name from settings where id='FIRSTMONTH'", conn);
                // int.Parse throws if the settings row is missing or not an integer; the catch
                // below only logs it, so the rest of this block, including the dropdown fill, is
                // skipped.
                FirstMonth = int.Parse(cmd_settings.ExecuteScalar().ToString());
                exp.WriteToLog("YTDAvailability.aspx.cs :Page_Load ", FirstMonth.ToString());

                // Labels and the executive list are filled on first load only; the shown code does
                // not refill them on postbacks.
                if (!this.Page.IsPostBack)
                {
                    lblExec.Text = genObj.getLabelName("SALESMAN");
                    lblBrand.Text = genObj.getLabelName("BRAND");
                    lblCustClass.Text = genObj.getLabelName("CUSTOMERCLASS");

                    // Executives are users returned by fngetuserchildren for the current UserId
                    // whose type is 1 or 2, sorted by upper-cased name.
                    String sql = "select upper(NAME) as Name,Id  from UserMaster where id in(select usercode from fngetuserchildren(?)) and type in(1,2) order by Name";

                    OdbcCommand cmdUsers = new OdbcCommand(sql, conn);
                    cmdUsers.Parameters.Add(new OdbcParameter("?", OdbcType.VarChar)).Value = UserId;
                    OdbcDataAdapter daUsers = new OdbcDataAdapter(cmdUsers);
                    daUsers.SelectCommand.CommandTimeout = 0;
                    daUsers.Fill(ds);

                    ddlUser.DataSource = ds;
                    ddlUser.DataTextField = "Name";
                    ddlUser.DataValueField = "Id";
                    ddlUser.DataBind();
                    // Index 0 holds the "Select Executive" prompt; btnGenerate_Click compares
                    // against it by text, and other handlers skip it with SelectedIndex > 0.
                    ddlUser.Items.Insert(0, "Select Executive");

                    if (Request.QueryString["DisplayRecent"] != null && Request.QueryString["DisplayRecent"] != "")
                    {

                        OdbcDataReader myReader;
                        // Only the part of the DisplayRecent value after its last underscore is
                        // passed to SearchRecentRecord; for "X_42" that is "42", and a value with
                        // no underscore gives LastIndexOf -1, so it is passed whole.
                        myReader = genObj.SearchRecentRecord(ConfigurationManager.AppSettings["ConnectionString"], Request.QueryString["DisplayRecent"].Substring(Request.QueryString["DisplayRecent"].LastIndexOf('_') + 1));
                        // If several rows come back, the last row's criteria and parameter are the
                        // ones kept.
                        while (myReader.Read())
                        {
                            lblRecentCriteria.Text = HttpUtility.HtmlEncode(myReader["criteria"].ToString());
                            RecentReportParameter = myReader["parameter"].ToString();
                        }
                        myReader.Close();
                        // The saved report is generated at once; conn is still open here, and
                        // btnGenerate_Click's finally closes it, so the finally below then finds
                        // it already closed.
                        btnGenerate_Click(sender, e);
                    }


                }
            }
            catch (Exception ex)
            {
                exp.WriteToLog("YTDAvailability.aspx.cs :Page_Load ", ex.ToString());
            }
            finally
            {
                // Closes conn on both the success and the error path; later event handlers must
                // reopen it or let an adapter open it.
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }

        }

        /// <summary>
        /// Builds the prYTDAvailability call either from a replayed parameter string or from the
        /// dropdowns, then renders the result; it runs as the button handler and is also called
        /// directly from Page_Load for a replay.
        /// </summary>
        protected void btnGenerate_Click(object sender, EventArgs e)
        {

            
            lblErrorMessage.Text = "";
            try
            {

               
                     
                    String strSql = "";
                    // A new DataSet for each run, so earlier tables, such as the executive list,
                    // are not rendered as part of the report.
                    ds = new DataSet();
                    OdbcDataAdapter da = new OdbcDataAdapter();
                    if (RecentReportParameter != "")
                    {
                        // Reverses the execStmt format: the outer quotes are dropped and the rest
                        // is split on the quote-comma-quote separator, so "'U1','D1','','','True'"
                        // gives U1, D1, empty, empty and True. The string must hold at least five
                        // quoted values.
                        String[] recentParameters = RecentReportParameter.Substring(1, RecentReportParameter.Length - 2).Split(new String[] { "','" }, StringSplitOptions.None);
                        strSql = "EXEC prYTDAvailability @UserId = ?,@DivisionId = ?,@BrandId = ?,@CustClassId = ?, @PreviousYear = ?";
                        da = new OdbcDataAdapter(strSql, conn);
                        // The first four pieces bind in order to @UserId, @DivisionId, @BrandId
                        // and @CustClassId.
                        for (int index = 0; index < 4; index++)
                        {
                            da.SelectCommand.Parameters.Add(new OdbcParameter("?", OdbcType.VarChar)).Value = recentParameters[index];
                        }
                        // The fifth piece is the True/False text written from chkPrvYear.Checked;
                        // Convert.ToBoolean turns it back into the bit 1 or 0.
                        da.SelectCommand.Parameters.Add(new OdbcParameter("PreviousYear", OdbcType.Bit)).Value = Convert.ToBoolean(recentParameters[4]) ? 1 : 0;
                    }
                    else if (ddlUser.SelectedItem.ToString() != "Select Executive")
                    {
                        String brandID = "";
                        String custClassId = "";

                        // Criteria are only added for real selections; a brand or class prompt at
                        // index 0 leaves brandID or custClassId empty, and the procedure then
                        // receives an empty string.
                        if (ddlUser.SelectedIndex > 0)
                        {
                            UserId = ddlUser.SelectedValue;
                            execStmtCriteria += " EXECUTIVE:" + ddlUser.SelectedItem.ToString();
                        }
                        if (ddlBrand.SelectedIndex > 0)
                        {
                            brandID = ddlBrand.SelectedValue;
                            execStmtCriteria += ", BRAND:" + ddlBrand.SelectedItem.ToString();
                        }
                        if (ddlCustClass.SelectedIndex > 0)
                        {
                            custClassId = ddlCustClass.SelectedValue;
                            execStmtCriteria += ", CUSTOMERCLASS:" + ddlCustClass.SelectedItem.ToString();
                        }

                        // Clears any replayed criteria shown by an earlier request.
                        lblRecentCriteria.Text = "";

                        // Saved with the recent report so a later replay can rebuild the same
                        // call; the fields are single-quoted and comma-separated in the
                        // procedure's parameter order, and the bool is written as True or False.
                        execStmt = "'" + UserId + "','" + strSelDivision + "','" + brandID + "','" + custClassId + "','" + chkPrvYear.Checked + "'";
                        execStmtCriteria += ", PREVIOUSYEAR:" + chkPrvYear.Checked;
                        Session["ProcedureName"] = "prYTDAvailability";

                        // Session["SubMenu"] must be set, since ToString is called on it directly;
                        // its value is appended to the procedure name when the run is recorded.
                        String subMenuName = (Session["SubMenu"]).ToString();
                        // Records this run with the current time, the page heading, the procedure
                        // and submenu name, execStmt and the criteria text, which is what a later
                        // DisplayRecent request looks up to replay it.
                        genObj.InsertRecentReport(ConfigurationManager.AppSettings["ConnectionString"], (string)Session["UserId"], System.DateTime.Now.ToString(), genObj.getPageHeading(Path.GetFileName(Request.Path), 0), "0", Session["ProcedureName"] + "_" + subMenuName, execStmt, execStmtCriteria, "");


                        // Same statement as the replay branch; ODBC binds parameters by position
                        // to the ? markers, so the order of the Add calls below is what matters,
                        // not their names.
                        strSql = "EXEC prYTDAvailability @UserId = ?,@DivisionId = ?,@BrandId = ?,@CustClassId = ?, @PreviousYear = ?";
                        OdbcCommand cmd = new OdbcCommand(strSql, conn);
                        cmd.Parameters.Add(new OdbcParameter("UserId", OdbcType.VarChar)).Value = UserId;
                        cmd.Parameters.Add(new OdbcParameter("DivisionId", OdbcType.VarChar)).Value = strSelDivision;
                        cmd.Parameters.Add(new OdbcParameter("BrandId", OdbcType.VarChar)).Value = brandID;
                        cmd.Parameters.Add(new OdbcParameter("CustClassId", OdbcType.VarChar)).Value = custClassId;
                        cmd.Parameters.Add(new OdbcParameter("PreviousYear", OdbcType.Bit)).Value = chkPrvYear.Checked == true ? 1 : 0;
                       

                        da = new OdbcDataAdapter(cmd);
                    }
                    else
                    {

                        // strSql stays empty on this path, and the check below uses that to skip
                        // running the report.
                        lblErrorMessage.Text = "Please select valid Executive.";
                    }
                    if (strSql != "")
                    {
                        // A timeout of 0 lets the procedure run with no time limit.
                        da.SelectCommand.CommandTimeout = 0;

                        Session["ErrorPosition"] = "After EXEC prYTDAvailability";



                        // Fill opens conn when it is closed, as it is after Page_Load on an
                        // ordinary postback, and closes it again afterwards.
                        da.Fill(ds);

                        // The DataSet is kept in session so btnExportExcel_Click can export the
                        // same results without running the procedure again.
                        Session["ds"] = ds;
                        // Rendered with column headers and isSrno on, and with empty title,
                        // control, WC and criteria rows.
                        reportHtml = Export_To_Excel((String)Session["CompName"], "", "", "", "", ds, true, true);

                        Label1.Text = reportHtml;

                        // Export becomes available only once a report has filled Session["ds"].
                        btnExportExcel.Enabled = true;

                    }

                }
            
            catch (OdbcException oe)
            {

                // Only OdbcException is handled here; other exceptions propagate after the finally
                // closes conn.
                exp.WriteToLog("YTDAvailability.aspx.cs :btnDisplay_Click()", oe.ToString());
            }
            finally
            {
                if (conn.State == ConnectionState.Open)
                {
                    conn.Close();
                }
            }
        }

        ///-------------------------------------------------
        /// <summary>
        /// Function to build an HTML table from Data Set
        /// </summary>
        /// <param name="ReportTitle"> Report Title to be dispalyed on the top</param>
        /// <param name="oDS"> DataSet for Main Report</param>
        /// <param name="isColumnHeader"> To Display Column Header </param>
        /// <param name="isSrno"> To Display Sr Col </param>
        /// <returns>String</returns>
        /// 
        public String Export_To_Excel(string CName, string ReportTitle, string Control, string WC, string Criteria, DataSet oDS, Boolean isColumnHeader, Boolean isSrno)
        {

            StringBuilder strData = null;

            HttpContext.Current.Session["ErrorLocation"] = "Export Class, Export To Text Function";
            HttpContext.Current.Session["ErrorPosition"] = "Export Master Excel Function, Begin";

            try
            {
                strData = new StringBuilder();
                // The column count of the first table sets the colspan of the four heading rows; a
                // DataSet with no tables throws here.
                int iTableCols = oDS.Tables[0].Columns.Count;

                HttpContext.Current.Session["ErrorPosition"] = "Export Master Excel Function, After StringBuilder Object";

                // The four heading rows hold ReportTitle, Control, WC and Criteria in that order,
                // each centred across all columns.
                strData.Append("<table>");
                strData.Append("<table><tr align=center><TD align=center colspan=" + iTableCols + "> <FONT face=\"Verdana, Arial, Helvetica, sans-serif\" color=\"Navy\" size=\"2\">" + ReportTitle + "</FONT>");
                strData.Append("</TD></tr>");

                strData.Append("<tr><TD align=center colspan=" + iTableCols + "> <FONT face=\"Verdana, Arial, Helvetica, sans-serif\" color=\"#191E55\" size=\"2\">" + Control + "</FONT>");
                strData.Append("</TD></tr>");

                strData.Append("<tr><TD align=center colspan=" + iTableCols + "> <FONT face=\"Verdana, Arial, Helvetica, sans-serif\" color=\"#191E55\" size=\"2\">" + WC + "</FONT>");
                strData.Append("</TD></tr>");
                strData.Append("<tr><TD align=center colspan=" + iTableCols + "> <FONT face=\"Verdana, Arial, Helvetica, sans-serif\" color=\"#191E55\" size=\"2\">" + Criteria + "</FONT>");
                strData.Append("</TD></tr></table>");
                // Tables are written from the last one back to the first, each as its own bordered
                // table after the heading.
                for (int intTables = oDS.Tables.Count - 1; intTables > -1; intTables--)
                {
                    if (isColumnHeader)
                    {
                        strData.Append("<table border=\"1\" cellspacing=\"0\" cellpadding=\"3\" style=\"font-family: Verdana, Arial, Helvetica, sans-serif;\" >");

                        strData.Append("<tr style=\"color:#FFF;background-color:#03668D;font-weight:bold;text-align:left;font-size: 10px;\">");

                        for (int iCol = 0; iCol <= oDS.Tables[intTables].Columns.Count - 1; iCol++)
                        {
                            string cname = oDS.Tables[intTables].Columns[iCol].ColumnName;
                            int tildeIndex = 0;
                            if (!cname.Contains("-"))
                            {
                                if (colGroup != null)
                                {
                                    exp.WriteToLog("YTDAvailability.aspx.cs : ", "Export_To_Excel");
                                    if (colGroup.Contains("BRAND") || colGroup.Contains("BRANDALIAS") || colGroup.Contains("ITEMALIAS") || colGroup.Contains("ITEM"))
                                    {
                                        exp.WriteToLog("YTDAvailability.aspx.cs : ", "Export_To_Excel");
                                        // For a column name with no hyphen, and only when colGroup
                                        // names a brand or item grouping, the part of cname after
                                        // the first tilde is kept; "G~Sales" becomes "Sales".
                                        if (cname.Contains("~"))
                                        {
                                            tildeIndex = cname.IndexOf("~");
                                            cname = cname.Substring(tildeIndex + 1);
                                            exp.WriteToLog("YTDAvailability.aspx.cs : ", cname);
                                        }
                                    }
                                }
                            }

                            if (isSrno)
                            {
                                if (isColumnHeader)
                                {

                                    string columnHeader = oDS.Tables[intTables].Columns[iCol].ColumnName;
                                    // Header text is trimmed by markers: when a colon is present,
                                    // the text after the first closing brace is shown if there is
                                    // one, otherwise the text after the first colon; "2:Stock"
                                    // shows as "Stock" and "A:B}Closing" as "Closing".
                                    if (columnHeader.IndexOf(":") >= 0)
                                    {
                                        if (columnHeader.IndexOf("}") >= 0)
                                            strData.Append("<td width ='30px' style=\"font-family:Verdana, Arial, Helvetica, sans-serif;font-size:10pt;align=right;\"> " + columnHeader.Substring(columnHeader.IndexOf("}") + 1) + " </td>");
                                        else
                                            strData.Append("<td width ='30px' style=\"font-family:Verdana, Arial, Helvetica, sans-serif;font-size:10pt;align=right;\"> " + columnHeader.Substring(columnHeader.IndexOf(":") + 1) + " </td>");
                                    }
                                    else
                                    {
                                        strData.Append("<td width ='30px' style=\"font-family:Verdana, Arial, Helvetica, sans-serif;font-size:10pt;align=right;\"> " + columnHeader + " </td>");
                                    }
                                }
                            }
                            // With isSrno off, every column except SL gets a header cell holding
                            // its raw name.
                            if (isSrno == false)
                            {
                                if (isColumnHeader && oDS.Tables[intTables].Columns[iCol].ColumnName != "SL")
                                {
                                    strData.Append("<td width ='30px' style=\"font-family:Verdana, Arial, Helvetica, sans-serif;font-size:10pt;align=right;\"> " + oDS.Tables[intTables].Columns[iCol].ColumnName + " </td>");
                                }
                            }
                        }
                        strData.Append("</tr>");
                    }
                    for (int intRows = 0; intRows <= oDS.Tables[intTables].Rows.Count - 1; intRows++)
                    {
                        // isStartRead is set once a cell in the row holds GRANDTOTAL or
                        // AVAILABILITY, in the modes that check for those values, and every later
                        // cell of that row is then skipped.
                        Boolean isStartRead = false;
                        strData.Append("<tr align=right style=\"background-color:#FFF;font-size:8pt;\">");
                        for (int iCol = 0; iCol <= oDS.Tables[intTables].Columns.Count - 1; iCol++)
                        {
                            if (!isStartRead)
                            {
                            Boolean isNumeric = false;
                            isNumeric = IsNumeric(oDS.Tables[intTables].Rows[intRows][iCol].ToString());
                            // Column 1 of the row decides whether it is a total row, so every
                            // rendered table needs at least two columns.
                            String staticcol = oDS.Tables[intTables].Rows[intRows][1].ToString();
                            if (isSrno)
                            {
                                if (isColumnHeader)
                                {
                                    // Rows whose second column is SUBTOTAL or GRANDTOTAL are drawn
                                    // in bold white on a coloured background, with numbers
                                    // right-aligned and text left-aligned and HTML-encoded.
                                    if (staticcol == "SUBTOTAL" || staticcol == "GRANDTOTAL")
                                    {
                                      
                                        if (isNumeric)
                                            strData.Append("<td align=right bgcolor='#78A1AB'><font color='white'><b>" + oDS.Tables[intTables].Rows[intRows][iCol].ToString() + "</b></font></td>");

                                        else
                                            strData.Append("<td align=left  bgcolor='#78A1AB'><font color='white'><b>" + HttpUtility.HtmlEncode(oDS.Tables[intTables].Rows[intRows][iCol].ToString()) + "</b></font></td>");
                                    }
                                    else
                                        if (isNumeric)
                                        strData.Append("<td align=right>" + oDS.Tables[intTables].Rows[intRows][iCol].ToString() + "</td>");
                                    else
                                            if (oDS.Tables[intTables].Rows[intRows][iCol].ToString().IndexOf(":") >= 0)
                                    {
                                        // For text with a colon, the part after the first colon is
                                        // shown unless that colon is at position 14 or 15, in
                                        // which case the whole text is kept; "10:North" shows as
                                        // "North".
                                        if (oDS.Tables[intTables].Rows[intRows][iCol].ToString().IndexOf(":") != 14 && oDS.Tables[intTables].Rows[intRows][iCol].ToString().IndexOf(":") != 15)
                                            strData.Append("<td align=left>" + HttpUtility.HtmlEncode(oDS.Tables[intTables].Rows[intRows][iCol].ToString().Substring(oDS.Tables[intTables].Rows[intRows][iCol].ToString().IndexOf(":") + 1)) + "</td>");
                                        else
                                            strData.Append("<td align=left>" + HttpUtility.HtmlEncode(oDS.Tables[intTables].Rows[intRows][iCol].ToString()) + "</td>");
                                    }
                                    else
                                        if (oDS.Tables[intTables].Rows[intRows][iCol].ToString().IndexOf("}") >= 0)
                                    {
                                        // For text without a colon, the part after the first
                                        // closing brace is shown; "x}East" shows as "East".
                                        strData.Append("<td align=left>" + HttpUtility.HtmlEncode(oDS.Tables[intTables].Rows[intRows][iCol].ToString().Substring(oDS.Tables[intTables].Rows[intRows][iCol].ToString().IndexOf("}") + 1)) + "</td>");
                                    }
                                    else
                                        strData.Append("<td align=left>" + HttpUtility.HtmlEncode(oDS.Tables[intTables].Rows[intRows][iCol].ToString()) + "</td>");
                                }
                            }

                            // This mode, and the mode with both flags off, writes cells raw and
                            // ends the row at a GRANDTOTAL or AVAILABILITY value; columns named
                            // GRANDTOTAL, and SL when isSrno is off, are left out.
                            if (isSrno && isColumnHeader == false && oDS.Tables[intTables].Columns[iCol].ColumnName != "GRANDTOTAL")
                            {
                               String checkDesp1 = oDS.Tables[intTables].Rows[intRows][iCol].ToString();
                                if (checkDesp1 == "GRANDTOTAL" || checkDesp1 == "AVAILABILITY")
                                {
                                    isStartRead = true;
                                }
                                else
                                    strData.Append("<td align=right>" + oDS.Tables[intTables].Rows[intRows][iCol].ToString() + "</td>");
                            }
                            // With isSrno off and headers on, every column except SL is written
                            // raw.
                            if (isSrno == false)
                            {
                                if (isColumnHeader && oDS.Tables[intTables].Columns[iCol].ColumnName != "SL")
                                {

                                    strData.Append("<td align=right>" + oDS.Tables[intTables].Rows[intRows][iCol].ToString() + "</td>");
                                }
                            }


                            if (isSrno == false && isColumnHeader == false)
                            {
                                exp.WriteToLog("YTDAvailability.aspx.cs : ", "cname");
                                if (oDS.Tables[intTables].Columns[iCol].ColumnName != "SL" && oDS.Tables[intTables].Columns[iCol].ColumnName != "GRANDTOTAL")
                                {
                                    String checkDesp2 = oDS.Tables[intTables].Rows[intRows][iCol].ToString();
                                    if (checkDesp2 == "GRANDTOTAL" || checkDesp2 == "AVAILABILITY")
                                    {
                                        isStartRead = true;
                                    }
                                    else
                                    {
                                        strData.Append("<td align=right>" + oDS.Tables[intTables].Rows[intRows][iCol].ToString() + "</td>");
                                    }
                                }
                            }
                        }
                        }
                        strData.Append("</tr>");
                    }
                }


                strData.Append("</table>");

                HttpContext.Current.Session["ErrorPosition"] = "Export Class, Export Master Excel Function, End";
            }

            catch (OdbcException ex)
            {
                exp.WriteToLog("Export_Master_Excel Function", ex.ToString());
            }
            // Returns the HTML built so far; only OdbcException is caught, so other exceptions
            // leave this method.
            return strData.ToString();
        }


        /// <summary>
        /// Exports the DataSet kept by the last Generate run, so it depends on btnGenerate_Click
        /// having filled Session["ds"] earlier in the same session.
        /// </summary>
        protected void btnExportExcel_Click(object sender, EventArgs e)
        {
            string sPath = String.Empty;
            string sPhysicalPath = String.Empty;
            string ext = String.Empty;

            Session["ErrorLocation"] = "Error in YTDAvailability.aspx.cs :btnExportExcel_Click";
            Session["ErrorPosition"] = "Before calling btnExportExcel_Click";

            try
            {
                // Convert.ToString turns a missing setting into an empty string rather than null,
                // so ToLower always has a string to work on.
                ext = Convert.ToString(Session["ExcelFileExtension"]).ToLower();

                // The file name joins LoginId, the report name and a timestamp made of year,
                // abbreviated month, day, hour, minute and second; invariant culture keeps the
                // month abbreviation the same whatever the server culture.
                sPath = (string)Session["LoginId"] + "_YTDAvailability_" + DateTime.Now.ToString("yyyyMMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture) + "." + ext;
                
                // tempString becomes a criteria line that starts with ", ": the executive label
                // and name, using Session["UserName"] when no executive is chosen, then brand and
                // customer class only when they are chosen.
                tempString = "";
                if (ddlUser.SelectedIndex > 0)
                    tempString = tempString + ", " + lblExec.Text + " " + ddlUser.SelectedItem.ToString();
                else
                    tempString = tempString + ", " + lblExec.Text + " " + Session["UserName"];

                if (ddlBrand.SelectedIndex > 0)
                    tempString = tempString + ", " + lblBrand.Text + " " + ddlBrand.SelectedItem.ToString();
                if (ddlCustClass.SelectedIndex > 0)
                    tempString = tempString + ", " + lblCustClass.Text + " " + ddlCustClass.SelectedItem.ToString();

                reportHtml = string.Empty;
               
                // Unlike the on-screen render, this call fills the title and criteria rows.
                reportHtml = Export_To_Excel((String)Session["CompName"], "YTD Availability ", tempString, "", "", (DataSet)Session["ds"], true, true);
                Session["ErrorPosition"] = "After calling btnExcel_Click()";
                // MapPath resolves the relative name against the page's folder, so the file is
                // written there and sPath works as a relative URL for the browser.
                sPhysicalPath = Server.MapPath(sPath);
                exp.AddExcelObject(sPhysicalPath, reportHtml, ext);
                

                // The startup script opens the saved file in a window named YTD Availability once
                // the page reloads.
                String script = "<script language=JavaScript>window.open('" + sPath + "', 'YTD Availability','width=1010,height=710,top=0,left=0,toolbar=yes,scrollbars=yes,menubar=yes,location=center,resizable=yes,status=yes');</script>";

                if (!(ClientScript.IsStartupScriptRegistered("clientScript")))
                {
                    ClientScript.RegisterStartupScript(GetType(), "clientScript", script);
                }
            }


            catch (OdbcException ex)
            {
                exp.WriteToLog("btnExportExcel_Click()", ex.ToString());
            }

        }

        /// <summary>
        /// True for text that parses as an int or, failing that, as a double under the current
        /// culture; "12" and "3.5" count as numeric, while "" and "N/A" do not. Numeric cells are
        /// right-aligned and written without HTML encoding.
        /// </summary>
        private Boolean IsNumeric(string value)
        {
            Boolean isNumeric;
            int num;
            isNumeric = int.TryParse(value, out num);
            if (!isNumeric)
            {
                double num2;
                isNumeric = double.TryParse(value, out num2);
            }
            return isNumeric;
        }

       

        /// <summary>
        /// Reloads the customer class and brand lists for the chosen executive, or for
        /// Session["UserId"] when the prompt is chosen; it runs after Page_Load, which has set
        /// strSelDivision and closed conn, so it opens conn itself.
        /// </summary>
        protected void ddlUser_SelectedIndexChanged(object sender, EventArgs e)
        {
            String sql = "";
            DataSet ds = new DataSet();
            UserId = "";
            if (ddlUser.SelectedIndex > 0)
                UserId = ddlUser.SelectedValue;
            else
                UserId = (string)Session["UserId"];

            // charindex matches any CUSTOMERDIVISIONSALESMAN row whose PARENTIDLIST contains
            // UserId anywhere as a substring, and the customer classes of those rows' customers
            // are listed.
            sql = "select distinct customerclassid, customerclass from pcustomer where customerid in (select distinct customerid from customerdivisionsalesman where charindex(?,CUSTOMERDIVISIONSALESMAN.PARENTIDLIST) > 0) order by customerclass";
            conn.Open();

            OdbcCommand cmd = new OdbcCommand(sql, conn);
            cmd.Parameters.Add(new OdbcParameter("?", OdbcType.VarChar)).Value = UserId;
            cmd.CommandTimeout = 0;
            OdbcDataAdapter da = new OdbcDataAdapter(cmd);
            da.Fill(ds);

            ddlCustClass.DataSource = ds;
            ddlCustClass.DataTextField = "customerclass";
            ddlCustClass.DataValueField = "customerclassid";
            ddlCustClass.DataBind();
            // The "All CustomerClass" prompt at index 0 means no class filter in
            // btnGenerate_Click.
            ddlCustClass.Items.Insert(0, "All CustomerClass");


            // With no division selected, brands come from every division linked to the user's
            // customer rows; otherwise only items whose itemtypeid equals the division are listed.
            // A null strSelDivision also takes the second branch.
            if (strSelDivision == "")
            {
                sql = "select distinct brandid, brand from pitem where divisionid in (select distinct divisionid from customerdivisionsalesman where charindex(?,CUSTOMERDIVISIONSALESMAN.PARENTIDLIST) > 0) order by brand";

                cmd = new OdbcCommand(sql, conn);
                ds = new DataSet();
                cmd.Parameters.Add(new OdbcParameter("?", OdbcType.VarChar)).Value = UserId;
                cmd.CommandTimeout = 0;
                da = new OdbcDataAdapter(cmd);
                da.Fill(ds);
            }
            else
            {
               
                sql = "select distinct brandid, brand from pitem where divisionid in (select distinct divisionid from customerdivisionsalesman where charindex(?,CUSTOMERDIVISIONSALESMAN.PARENTIDLIST) > 0) and itemtypeid = ? order by brand";
                
               
                cmd = new OdbcCommand(sql, conn);
                ds = new DataSet();
                cmd.Parameters.Add(new OdbcParameter("?", OdbcType.VarChar)).Value = UserId;
                cmd.Parameters.Add(new OdbcParameter("itemtypeid", OdbcType.VarChar)).Value = strSelDivision;
                cmd.CommandTimeout = 0;
                da = new OdbcDataAdapter(cmd);
                da.Fill(ds);
            }

            
            ddlBrand.DataSource = ds;
            ddlBrand.DataTextField = "brand";
            ddlBrand.DataValueField = "brandid";
            ddlBrand.DataBind();
            // The "All Brand" prompt at index 0 means no brand filter in btnGenerate_Click.
            ddlBrand.Items.Insert(0, "All Brand");
            conn.Close();
        }
    }
}
