/*
 * Drives the Engage web site over HTTP the way a browser does, checking sign-in, sign-out, access
 * denial and the anti-XSRF check against the login attempts recorded in appDb. EngageSite seeds
 * companies, two agents and one access row without duplicating rows that already exist. It starts
 * the site through scripts/web.sh only when a first request fails to connect. EngageBrowser keeps
 * one cookie jar across requests and follows redirects itself, so every hop's status and cookies
 * are visible, and it posts forms back with their hidden fields. Tests compare attempt counts
 * before and after, so rows left by earlier runs do not matter.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Engage as a browser uses it: the site served by scripts/web.sh on 127.0.0.1:8084, signing in through the
    /// Okta replacement (127.0.0.1:8443), agents' access and login attempts in appDb (the SQL Server replacement).
    /// </summary>
    public class EngageSite
    {
        public const string Base = "http://127.0.0.1:8084/";
        public const string AppDb = "Data Source=127.0.0.1,1433;Initial Catalog=appDb;User ID=sa;Password=stand-in;Encrypt=False";

        /// <summary>
        /// Every insert is guarded by NOT EXISTS, so the constructor can run against an already
        /// seeded database.
        /// </summary>
        public EngageSite()
        {
            // agent1 may use Engage for company 2 (the web.config CompanyID, under parent 1); agent2 has no access.
            Sql(@"INSERT INTO Company (CompanyID, ParentCompany, CompanyName) SELECT 1, NULL, 'Wellato'
                  WHERE NOT EXISTS (SELECT 1 FROM Company WHERE CompanyID = 1)");
            Sql(@"INSERT INTO Company (CompanyID, ParentCompany, CompanyName) SELECT 2, 1, 'Wellato Hotels East'
                  WHERE NOT EXISTS (SELECT 1 FROM Company WHERE CompanyID = 2)");
            foreach (var agent in new[] { "agent1", "agent2" })
                Sql(@"INSERT INTO WellatoAdmin_Users (Email, FirstName, LastName, ActiveYN) SELECT @email, @first, 'Agent', 'Y'
                      WHERE NOT EXISTS (SELECT 1 FROM WellatoAdmin_Users WHERE Email = @email)",
                    "@email", agent + "@wellato.example", "@first", agent);
            // Only agent1 gets an access row; the guard matches on user and item, whatever the
            // company.
            Sql(@"INSERT INTO Users_norreRio_Access_Control (UserID, Item, CompanyID, AccessYN)
                  SELECT UserId, 'eNgage Access', '2', @yes FROM WellatoAdmin_Users U WHERE Email = @email
                  AND NOT EXISTS (SELECT 1 FROM Users_norreRio_Access_Control A WHERE A.UserID = U.UserId AND A.Item = 'eNgage Access')",
                "@email", "agent1@wellato.example", "@yes", true);

            // A WebException here means nothing answered, so the site is started; any other
            // failure propagates.
            try { new EngageBrowser().Go("ErrorPages/401.html"); }
            catch (WebException)
            {
                // The script path is quoted for bash, and the constructor blocks until the script
                // exits.
                var p = Process.Start(new ProcessStartInfo("bash", "'" + Path.Combine(SiteDomain.RepoRoot, "scripts/web.sh") + "' start PromptAdminUI Engage") { UseShellExecute = false });
                p.WaitForExit();
            }
        }

        /// <summary>
        /// args alternate parameter names and values; an odd count throws when the last name has no
        /// value. ExecuteScalar returns the first column of the first row.
        /// </summary>
        public static object Sql(string sql, params object[] args)
        {
            using (var connection = new SqlConnection(AppDb))
            using (var command = new SqlCommand(sql, connection))
            {
                for (int i = 0; i < args.Length; i += 2)
                    command.Parameters.AddWithValue((string)args[i], args[i + 1]);
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        public static int Attempts(string email, string resultCode)
        {
            // Joins to the code table so that callers pass the code text rather than its id.
            return Convert.ToInt32(Sql(@"SELECT COUNT(*) FROM WellatoAdmin_Users_LoginAttempts A
                INNER JOIN norreRio_L_LoginResultCode R ON R.Id = A.ResultCode WHERE A.Email = @email AND R.ResultCode = @code",
                "@email", email, "@code", resultCode));
        }
    }

    /// <summary>A small browser: a cookie jar, redirects followed by hand, forms posted back with their hidden fields.</summary>
    public class EngageBrowser
    {
        public readonly CookieContainer Cookies = new CookieContainer();
        public Uri Url;
        public HttpStatusCode Status;
        public string Html, SetCookies;

        /// <summary>
        /// Resolves url against Base and follows up to ten redirects; it returns on any non-3xx
        /// status or a 3xx without a Location header.
        /// </summary>
        public string Go(string url, string body = null)
        {
            Url = new Uri(new Uri(EngageSite.Base), url);
            for (int hop = 0; hop < 10; hop++)
            {
                var reply = TestHttp.Send(Url, Cookies, body);
                Status = reply.Status;
                SetCookies = reply.SetCookies;
                Html = reply.Html;
                // Integer division: 301, 302 and 307 all give 3.
                if ((int)Status / 100 != 3 || reply.Location == null)
                    return Html;
                Url = new Uri(Url, reply.Location);
                // The body goes only with the first request, never with the redirected ones.
                body = null;
            }
            throw new InvalidOperationException("Too many redirects");
        }

        /// <summary>Posts the shown form back (to its action, or the given address) with its hidden fields and these.</summary>
        public string Post(string action = null, params string[] fields)
        {
            // The form's action, or the given one, is resolved against the current page, so
            // relative actions work.
            return Go(new Uri(Url, action ?? TestHttp.FormAction(Html)).ToString(), TestHttp.FormBody(Html, fields));
        }

        public string SignIn(string user, string password)
        {
            // Without a session, Default.aspx shows the sign-in form, which is then posted back.
            Go("Default.aspx");
            Assert.Contains("<h1>Sign in</h1>", Html);
            return Post(null, "username", user, "password", password);
        }
    }

    public class EngageSignInTests : IClassFixture<EngageSite>
    {
        public EngageSignInTests(EngageSite site) { }

        [Fact]
        public void AgentWithAccessComesBackSignedInWithOktaCookieAndSuccessAttempt()
        {
            int before = EngageSite.Attempts("agent1@wellato.example", "SUCCESS");
            var b = new EngageBrowser();
            b.SignIn("agent1@wellato.example", "Agent1-pass");

            // The URL after all redirects, not the first address requested.
            Assert.Equal(EngageSite.Base + "Default.aspx", b.Url.ToString());
            Assert.Contains("signed in as Avery Agent", b.Html);
            // Reads the OktaCookie value from the Set-Cookie lines and splits it into key=value
            // pairs on the first '=' only, so values that contain '=' stay whole.
            var okta = Regex.Match(b.SetCookies, "^OktaCookie=([^;]*)", RegexOptions.Multiline).Groups[1].Value
                .Split('&').Select(kv => kv.Split(new[] { '=' }, 2)).ToDictionary(kv => kv[0], kv => kv[1]);
            Assert.Equal("00u1agent000001", okta["userId"]);
            Assert.Equal("agent1@wellato.example", okta["userName"]);
            // Three dot-separated parts.
            Assert.Equal(3, okta["accessToken"].Split('.').Length);
            // exp is parsed with the invariant culture and must lie after the current UTC time.
            Assert.True(DateTime.Parse(okta["exp"], CultureInfo.InvariantCulture) > DateTime.UtcNow);
            Assert.Equal(before + 1, EngageSite.Attempts("agent1@wellato.example", "SUCCESS"));

            // A reload sends the filled cookie back: its values are replaced, not added to.
            b.Go("Default.aspx");
            Assert.Contains("signed in as Avery Agent", b.Html);
            var reloaded = Regex.Match(b.SetCookies, "^OktaCookie=([^;]*)", RegexOptions.Multiline).Groups[1].Value;
            // Exactly four keys, each once, in this order.
            Assert.Equal(new[] { "userId", "accessToken", "userName", "exp" }, reloaded.Split('&').Select(kv => kv.Split('=')[0]));
        }

        [Fact]
        public void AgentWithoutAccessLandsOn401WithDeactivatedAttempt()
        {
            int before = EngageSite.Attempts("agent2@wellato.example", "DEACTIVATE");
            var b = new EngageBrowser();
            b.SignIn("agent2@wellato.example", "Agent2-pass");

            Assert.Equal(EngageSite.Base + "ErrorPages/401.html", b.Url.ToString());
            Assert.Contains("Not authorized", b.Html);
            Assert.Equal(before + 1, EngageSite.Attempts("agent2@wellato.example", "DEACTIVATE"));

            // Signed in, in a browser that has lost the OktaCookie: still denied.
            var again = new EngageBrowser();
            // Copies every cookie except OktaCookie into a fresh browser.
            foreach (Cookie cookie in b.Cookies.GetCookies(new Uri(EngageSite.Base)))
                if (cookie.Name != "OktaCookie") again.Cookies.Add(cookie);
            again.Go("Default.aspx");
            Assert.Equal(EngageSite.Base + "ErrorPages/401.html", again.Url.ToString());
            // The second denied visit adds a second DEACTIVATE attempt.
            Assert.Equal(before + 2, EngageSite.Attempts("agent2@wellato.example", "DEACTIVATE"));
        }

        [Fact]
        public void SignOutEndsTheSession()
        {
            var b = new EngageBrowser();
            b.SignIn("agent1@wellato.example", "Agent1-pass");
            Assert.Contains("signed in as", b.Html);

            // Posts the page's form with __EVENTTARGET set to idnLogOff; afterwards the
            // .AspNet.Cookies cookie must be gone.
            b.Post(null, "__EVENTTARGET", "idnLogOff");
            Assert.Null(b.Cookies.GetCookies(new Uri(EngageSite.Base))[".AspNet.Cookies"]);
            Assert.Contains("<h1>Sign in</h1>", b.Html);
            b.Go("Default.aspx");
            Assert.Contains("<h1>Sign in</h1>", b.Html);
        }

        [Fact]
        public void OtherPagesRenderUnderSiteMasterWithItsAntiXsrfCheck()
        {
            var b = new EngageBrowser();
            // An anonymous browser: each page must answer 200 and carry the master page's form and
            // key.
            foreach (var page in new[] { "Profile.aspx", "Reporting.aspx", "prompt.aspx", "Search.aspx" })
            {
                b.Go(page);
                Assert.Equal(HttpStatusCode.OK, b.Status);
                Assert.Contains("id=\"ctl00_mainForm\"", b.Html);
                Assert.Contains("id=\"ctl00_profileFormKey\"", b.Html);
            }
            // b.Html now holds the last page, Search.aspx.
            Assert.Contains("id=\"ctl00_bodyHolder_promptFormKey\"", b.Html);
            Assert.NotNull(b.Cookies.GetCookies(new Uri(EngageSite.Base))["__AntiXsrfToken"]);
            // Kept so the same form can be posted again after the first post replaces b.Html.
            var form = b.Html;

            b.Post();
            Assert.Equal(HttpStatusCode.OK, b.Status);

            // The same form posted with another browser's token fails the check.
            b.Html = form;
            // Swaps the token cookie for a random one while the form keeps its original token, so
            // the two no longer match.
            b.Cookies.SetCookies(new Uri(EngageSite.Base), "__AntiXsrfToken=" + Guid.NewGuid().ToString("N") + "; path=/");
            b.Post();
            Assert.Equal(HttpStatusCode.InternalServerError, b.Status);
            Assert.Contains("Validation of Anti-XSRF token failed", b.Html);
        }
    }
}
