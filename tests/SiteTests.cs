/*
 * Runs end-to-end checks against the live site. Each test signs in through Menu.aspx, follows the
 * menu to the YTD Availability report, posts the report's form back as a browser would, and reads
 * the HTML with regular expressions. The HttpClient keeps cookies, so the session holds across a
 * test's requests, and xUnit builds a new instance for each test, so each test starts signed out.
 * Tests that change data do so through psql and undo the change in a finally block, and some also
 * count the site's open database connections.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Xunit;

namespace prjZalbeNo.Tests
{
    /// <summary>
    /// Drives the running site over HTTP, at the URL that run.sh gives in SITE_URL, on tests/data.sql.
    /// </summary>
    public class SiteTests
    {
        /// <summary>
        /// SITE_URL overrides a local default, and relative paths in every request resolve against
        /// it.
        /// </summary>
        static readonly Uri Site = new Uri(Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080/");
        /// <summary>
        /// The cookie container carries the session cookie, so a sign-in holds for later requests.
        /// Redirects are followed, so RequestMessage.RequestUri gives the final page.
        /// </summary>
        readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = Site };

        /// <summary>
        /// Expected rows for the current year with executive 2. The last cell is the fifth as a
        /// percentage of the fourth: the Fizz subtotal, 2 of 3, gives 66.67, and the grand total, 3
        /// of 6, gives 50.00.
        /// </summary>
        static readonly string[] ThisYear =
        {
            "1|Fizz|Hotel|1|0|0.00", "2|Fizz|Retail|2|2|100.00", "|SUBTOTAL||3|2|66.67",
            "1|Orchard|Hotel|1|1|100.00", "2|Orchard|Retail|2|0|0.00", "|SUBTOTAL||3|1|33.33", "|GRANDTOTAL||6|3|50.00",
        };

        async Task<HttpResponseMessage> SignIn(string loginId, string password)
        {
            // Posts the login fields straight to Menu.aspx, which answers with the menu or
            // redirects to DynamicLogin.html.
            return await client.PostAsync("Menu.aspx", new FormUrlEncodedContent(new Dictionary<string, string> { ["LoginId"] = loginId, ["Password"] = password }));
        }

        async Task<string> OpenReport()
        {
            string menu = await (await SignIn("manager", "manager123")).Content.ReadAsStringAsync();
            // Menu.aspx redirects a menu link to the report's Url, so the returned string is that
            // page's HTML.
            return await client.GetStringAsync(Regex.Match(menu, "Menu.aspx\\?Id=\\d+").Value);
        }

        // Posts the page's form back as a browser does: hidden fields, each list's selected value, then the given fields.
        async Task<string> PostBack(string page, params (string Name, string Value)[] fields)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            // Hidden fields, such as the view state, match only in the attribute order type, name,
            // id, value.
            foreach (Match hidden in Regex.Matches(page, "<input type=\"hidden\" name=\"(\\w+)\" id=\"\\w+\" value=\"([^\"]*)\""))
                form[hidden.Groups[1].Value] = hidden.Groups[2].Value;
            foreach (Match select in Regex.Matches(page, "<select name=\"(\\w+)\".*?</select>", RegexOptions.Singleline))
            {
                // A list with no selected option posts its first option, as a browser does.
                Match option = Regex.Match(select.Value, "<option selected=\"selected\" value=\"([^\"]*)\"");
                if (!option.Success)
                    option = Regex.Match(select.Value, "<option value=\"([^\"]*)\"");
                if (option.Success)
                    form[select.Groups[1].Value] = option.Groups[1].Value;
            }
            // The given fields are applied last, so they override the values read from the page.
            foreach ((string name, string value) in fields)
                form[name] = value;
            // Every post goes to YTDAvailability.aspx, whatever page the form came from.
            return await (await client.PostAsync("YTDAvailability.aspx", new FormUrlEncodedContent(form))).Content.ReadAsStringAsync();
        }

        async Task<string> ChooseExecutive(string page)
        {
            // Setting __EVENTTARGET to ddlUser runs that list's change handler on the server.
            // Value 2 is the executive whom the criteria assertions show as ESHA EXECUTIVE.
            return await PostBack(page, ("__EVENTTARGET", "ddlUser"), ("ddlUser", "2"));
        }

        static string[] Options(string page, string list)
        {
            string select = Regex.Match(page, "<select name=\"" + list + "\".*?</select>", RegexOptions.Singleline).Value;
            // Option texts are returned in page order, so the assertions check order as well as
            // content.
            return Regex.Matches(select, ">([^<]+)</option>").Select(option => option.Groups[1].Value).ToArray();
        }

        // The link of the newest recent report in the menu.
        static string NewestRecentReport(string menu)
        {
            // Regex.Match takes the first link, and the menu lists recent reports newest first.
            return Regex.Match(menu, "YTDAvailability.aspx\\?DisplayRecent=prYTDAvailability_Reports_\\d+").Value;
        }

        // The report's rows, each as its cells' text joined by '|'.
        static string[] Rows(string page)
        {
            // A row must sit on one line, because the pattern runs without Singleline. Each cell's
            // text is taken after an optional font and bold wrapper, which subtotal rows carry,
            // and an empty cell gives an empty string.
            return Regex.Matches(page, "<tr align=right.*?</tr>")
                .Select(row => string.Join("|", Regex.Matches(row.Value, "<td[^>]*>(?:<font[^>]*><b>)?([^<]*)").Select(cell => cell.Groups[1].Value)))
                .ToArray();
        }

        [Fact]
        public async Task OpeningTheReportWithoutSigningInGoesToTheLogin()
        {
            HttpResponseMessage response = await client.GetAsync("YTDAvailability.aspx");
            Assert.Equal("/DynamicLogin.html", response.RequestMessage.RequestUri.AbsolutePath);
        }

        [Fact]
        public async Task SigningInListsTheReportsTheUserMayOpen()
        {
            string menu = await (await SignIn("manager", "manager123")).Content.ReadAsStringAsync();
            Assert.Matches("<a href=\"Menu.aspx\\?Id=\\d+\">YTD Availability</a>", menu);
        }

        [Fact]
        public async Task AWrongPasswordGoesBackToTheLogin()
        {
            HttpResponseMessage response = await SignIn("manager", "wrong");
            Assert.Equal("/DynamicLogin.html", response.RequestMessage.RequestUri.AbsolutePath);
            // The failed sign-in leaves no session, so a later plain menu request is also
            // redirected.
            Assert.Equal("/DynamicLogin.html", (await client.GetAsync("Menu.aspx")).RequestMessage.RequestUri.AbsolutePath);
        }

        [Fact]
        public async Task TheMenuLinkOpensTheReportWithCaptionsAndExecutives()
        {
            string page = await OpenReport();
            Assert.Contains("<span id=\"lblExec\">Executive</span>", page);
            Assert.Contains("<span id=\"lblBrand\">Brand</span>", page);
            Assert.Contains("<span id=\"lblCustClass\">Customer Class</span>", page);
            Assert.Equal(new[] { "Select Executive", "ESHA EXECUTIVE", "MEERA MANAGER" }, Options(page, "ddlUser"));
        }

        [Fact]
        public async Task AUserWithoutTheAccessRightIsSentToTheMenu()
        {
            string page = await ChooseExecutive(await OpenReport());
            // Signing in as executive on the same client replaces the manager's session.
            await SignIn("executive", "executive123");
            HttpResponseMessage response = await client.GetAsync("YTDAvailability.aspx");
            Assert.Equal("/Menu.aspx", response.RequestMessage.RequestUri.AbsolutePath);
            // Posting back a form of the report does not run it for them either.
            string menu = await PostBack(page, ("__EVENTTARGET", "btnGenerate"));
            Assert.Contains("<h4>Recent Reports</h4>", menu);
            Assert.DoesNotContain("DisplayRecent", menu);
        }

        [Fact]
        public async Task ChoosingAnExecutiveListsTheClassesAndBrandsOfTheirOutlets()
        {
            string page = await ChooseExecutive(await OpenReport());
            Assert.Equal(new[] { "All CustomerClass", "Hotel", "Retail" }, Options(page, "ddlCustClass"));
            Assert.Equal(new[] { "All Brand", "Fizz", "Orchard" }, Options(page, "ddlBrand"));
            // Zero means the postback's queries closed every connection they opened.
            Assert.Equal(0, await OpenConnections());
        }

        [Fact]
        public async Task WithADivisionOnlyBrandsOfItsItemTypeAreListed()
        {
            // D1 limits the brands to those of the division's item type. The finally block
            // restores null so that later tests see the original data.
            Sql("update UserMaster set DivisionId = 'D1' where LoginId = 'manager'");
            try
            {
                string page = await ChooseExecutive(await OpenReport());
                Assert.Equal(new[] { "All Brand", "Fizz" }, Options(page, "ddlBrand"));
            }
            finally
            {
                Sql("update UserMaster set DivisionId = null where LoginId = 'manager'");
            }
        }

        static string Sql(string command)
        {
            string port = Environment.GetEnvironmentVariable("POSTGRES_PORT") ?? "5544";
            // -tAc prints bare, unaligned rows without headers, so after Trim a count comes back
            // as just its digits.
            ProcessStartInfo psql = new ProcessStartInfo("psql", new[] { "-h", "127.0.0.1", "-p", port, "-U", "postgres", "-d", "zalbeno", "-tAc", command }) { RedirectStandardOutput = true };
            using Process process = Process.Start(psql);
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return output.Trim();
        }

        // Connections to the database besides psql's own, once those that the site closed have ended.
        static async Task<int> OpenConnections()
        {
            // Gives the server time to end the backends whose connections the site has just
            // closed.
            await Task.Delay(500);
            // pg_backend_pid is psql's own connection; excluding it means an idle site counts 0.
            return int.Parse(Sql("select count(*) from pg_stat_activity where datname = 'zalbeno' and pid <> pg_backend_pid()"));
        }

        [Fact]
        public async Task GeneratingWithoutAnExecutiveAsksForOne()
        {
            string page = await PostBack(await OpenReport(), ("__EVENTTARGET", "btnGenerate"));
            // The report refuses to run without an executive, so no rows appear.
            Assert.Contains("Please select valid Executive.", page);
            Assert.Empty(Rows(page));
        }

        [Fact]
        public async Task GeneratingShowsTheReportAndEnablesExport()
        {
            string page = await PostBack(await ChooseExecutive(await OpenReport()), ("__EVENTTARGET", "btnGenerate"));
            Assert.Equal(ThisYear, Rows(page));
            Assert.Contains("bgcolor='#78A1AB'><font color='white'><b>SUBTOTAL", page);
            Assert.Contains("bgcolor='#78A1AB'><font color='white'><b>GRANDTOTAL", page);
            // The export button must not carry disabled before its id, that is, it is enabled once
            // a report is shown.
            Assert.DoesNotMatch("<input[^>]*disabled=\"disabled\"[^>]*id=\"btnExportExcel\"", page);
        }

        [Fact]
        public async Task PreviousYearCountsLastYearsEntries()
        {
            // A checked checkbox posts "on". With it, Fizz Retail counts 1 of 2 (50.00) and the
            // grand total 1 of 6 (16.67).
            string page = await PostBack(await ChooseExecutive(await OpenReport()), ("__EVENTTARGET", "btnGenerate"), ("chkPrvYear", "on"));
            Assert.Contains("2|Fizz|Retail|2|1|50.00", Rows(page));
            Assert.Contains("|GRANDTOTAL||6|1|16.67", Rows(page));
        }

        [Fact]
        public async Task ARecentReportShowsItsCriteriaAndRunsAgain()
        {
            await PostBack(await ChooseExecutive(await OpenReport()), ("__EVENTTARGET", "btnGenerate"));
            string menu = await client.GetStringAsync("Menu.aspx");
            // Opening the newest recent link reruns the stored report with its saved criteria.
            string page = await client.GetStringAsync(NewestRecentReport(menu));
            Assert.Contains("<span id=\"lblRecentCriteria\"> EXECUTIVE:ESHA EXECUTIVE, PREVIOUSYEAR:False</span>", page);
            Assert.Equal(ThisYear, Rows(page));
            Assert.Equal(0, await OpenConnections());
        }

        [Fact]
        public async Task ARecentReportRunsAgainWithAQuoteInItsBrand()
        {
            // The doubled quote stores brandid B'1, so the rerun must carry the quote intact.
            Sql("update pitem set brandid = 'B''1' where brandid = 'B1'");
            try
            {
                await PostBack(await ChooseExecutive(await OpenReport()), ("__EVENTTARGET", "btnGenerate"), ("ddlBrand", "B'1"));
                string menu = await client.GetStringAsync("Menu.aspx");
                string page = await client.GetStringAsync(NewestRecentReport(menu));
                // Only Fizz rows remain, so the grand total equals Fizz's subtotal: 3 rows, 2
                // counted, 66.67.
                Assert.Equal(new[] { "1|Fizz|Hotel|1|0|0.00", "2|Fizz|Retail|2|2|100.00", "|SUBTOTAL||3|2|66.67", "|GRANDTOTAL||3|2|66.67" }, Rows(page));
            }
            finally
            {
                Sql("update pitem set brandid = 'B1' where brandid = 'B''1'");
            }
        }

        [Fact]
        public async Task NamesWithMarkupCharactersAreShownAsText()
        {
            // The ampersands in the brand and the executive name must reach each page encoded as
            // &amp;.
            Sql("update pitem set brand = 'Fizz & Co' where brand = 'Fizz'");
            Sql("update UserMaster set Name = 'Esha & Team' where LoginId = 'executive'");
            try
            {
                string page = await PostBack(await ChooseExecutive(await OpenReport()), ("__EVENTTARGET", "btnGenerate"));
                Assert.Contains("<td align=left>Fizz &amp; Co</td>", page);
                string menu = await client.GetStringAsync("Menu.aspx");
                // The criteria show the executive's name in upper case.
                Assert.Contains(" EXECUTIVE:ESHA &amp; TEAM, PREVIOUSYEAR:False</a>", menu);
                page = await client.GetStringAsync(NewestRecentReport(menu));
                Assert.Contains("<span id=\"lblRecentCriteria\"> EXECUTIVE:ESHA &amp; TEAM, PREVIOUSYEAR:False</span>", page);
            }
            finally
            {
                Sql("update pitem set brand = 'Fizz' where brand = 'Fizz & Co'");
                // Restores the name that the other tests' expected criteria rely on.
                Sql("update UserMaster set Name = 'Esha Executive' where LoginId = 'executive'");
            }
        }

        [Fact]
        public async Task ExportWritesTheReportToAnExcelFileThatOpens()
        {
            string page = await PostBack(await ChooseExecutive(await OpenReport()), ("__EVENTTARGET", "btnGenerate"));
            page = await PostBack(page, ("__EVENTTARGET", "btnExportExcel"));
            // The export answers with a script that opens the file, whose name begins with the
            // login id and the report name.
            string file = Regex.Match(page, "window.open\\('(manager_YTDAvailability_\\d{4}\\w{3}\\d{8}\\.xls)'").Groups[1].Value;
            string excel = await client.GetStringAsync(file);
            Assert.Contains(">YTD Availability </FONT>", excel);
            Assert.Contains(">, Executive ESHA EXECUTIVE</FONT>", excel);
            // The file holds the report's HTML table, so Rows reads the same rows from it as from
            // the page.
            Assert.Equal(ThisYear, Rows(excel));
        }
    }
}
