using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Xunit;

namespace prjZalbeNo.Tests
{
    /// <summary>
    /// Drives the running site over HTTP, at the URL that run.sh gives in SITE_URL.
    /// </summary>
    public class SiteTests
    {
        static readonly Uri Site = new Uri(Environment.GetEnvironmentVariable("SITE_URL") ?? "http://127.0.0.1:8080/");
        readonly HttpClient client = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = Site };

        [Fact]
        public async Task OpeningTheReportWithoutSigningInGoesToTheLogin()
        {
            HttpResponseMessage response = await client.GetAsync("YTDAvailability.aspx");
            Assert.Equal("/DynamicLogin.html", response.RequestMessage.RequestUri.AbsolutePath);
        }
    }
}
