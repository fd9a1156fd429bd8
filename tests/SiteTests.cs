using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace prjZalbeNo.Tests
{
    /// <summary>
    /// Drives the running site over HTTP, at the URL that run.sh gives in SITE_URL, on tests/data.sql.
    /// </summary>
    public class SiteTests
    {
        static readonly Uri Site = new Uri(Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080/");
        readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = Site };

        async Task<HttpResponseMessage> SignIn(string loginId, string password)
        {
            return await client.PostAsync("Menu.aspx", new FormUrlEncodedContent(new Dictionary<string, string> { ["LoginId"] = loginId, ["Password"] = password }));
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
            Assert.Equal("/DynamicLogin.html", (await client.GetAsync("Menu.aspx")).RequestMessage.RequestUri.AbsolutePath);
        }

        [Fact]
        public async Task TheMenuLinkOpensTheReportWithCaptionsAndExecutives()
        {
            string menu = await (await SignIn("manager", "manager123")).Content.ReadAsStringAsync();
            string link = System.Text.RegularExpressions.Regex.Match(menu, "Menu.aspx\\?Id=\\d+").Value;
            HttpResponseMessage response = await client.GetAsync(link);
            string page = await response.Content.ReadAsStringAsync();
            Assert.Equal("/YTDAvailability.aspx", response.RequestMessage.RequestUri.AbsolutePath);
            Assert.Contains("<span id=\"lblExec\">Executive</span>", page);
            Assert.Contains("<span id=\"lblBrand\">Brand</span>", page);
            Assert.Contains("<span id=\"lblCustClass\">Customer Class</span>", page);
            Assert.Contains("<option value=\"2\">ESHA EXECUTIVE</option>", page);
            Assert.Contains("<option value=\"1\">MEERA MANAGER</option>", page);
        }
    }
}
