/*
 * These end-to-end tests drive the admin site's Login.aspx over HTTP, then check both the pages it
 * returns and what the SSO replacement stored. xUnit builds one AdminSite fixture for the test
 * class. It resets the SSO data, registers the apps' keys and restarts the web site if it is not
 * answering, and it reads the SSO's log and data file for assertions. Each test uses its own
 * AdminBrowser, which keeps the cookies, status and last page of one session and sends requests
 * and Web Forms post-backs through TestHttp. A few tests skip the browser and call the SSO helper
 * library, a service client binding, or Login's non-public redirect check through reflection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests
{
    /// <summary>
    /// PromptAdminUI's Login.aspx as a browser uses it: the site served by scripts/web.sh on 127.0.0.1:8083,
    /// reached under the host name admin.engage.localhost (so that its SSOSession cookie, set for "." + the
    /// last two host labels, is valid), against the SSO replacement with fresh data.
    /// </summary>
    public class AdminSite
    {
        public const string Host = "admin.engage.localhost:8083";
        public const string Base = "http://" + Host + "/";
        /// <summary>
        /// Direct address of the SSO replacement, used for key registration and by the
        /// AuthenticationHelper test; it does not go through the site's host name.
        /// </summary>
        public const string Sso = "http://127.0.0.1:8090";
        /// <summary>
        /// Every script path and every .run file below is resolved against this root.
        /// </summary>
        public readonly string Root = SiteDomain.RepoRoot;

        public AdminSite()
        {
            // Fresh SSO data (the seed's temporary password can be changed only once), both apps' keys registered.
            Run("stubs/SsoServer/run.sh", "stop");
            // The server is stopped first, so the data file is not in use when it is deleted;
            // File.Delete does not throw when the file is already absent.
            File.Delete(Path.Combine(Root, ".run/sso/sso.json"));
            Run("scripts/sso-apps.sh", "");
            // The site must have started after its key container existed.
            var b = new AdminBrowser();
            // A refused connection throws WebException and leaves Status at its default of 0,
            // which is not OK, so the start branch below runs.
            try { b.Get("Login.aspx"); } catch (WebException) { }
            if (b.Status != HttpStatusCode.OK || b.Html.Contains("not correctly configured"))
            {
                // Run asserts a zero exit code, so a failed start fails the fixture and with it
                // every test in the class.
                Run("scripts/web.sh", "start PromptAdminUI Engage");
                // Polls once a second for at most about a minute and stops at the first OK reply;
                // if the site never answers, the constructor still returns and the tests fail on
                // their own requests.
                for (int i = 0; i < 60 && b.Status != HttpStatusCode.OK; i++)
                {
                    System.Threading.Thread.Sleep(1000);
                    try { b.Get("Login.aspx"); } catch (WebException) { }
                }
            }
        }

        public void Run(string script, string args)
        {
            // All script output for the run is appended to this one log, which the assertion
            // message points to.
            var log = Path.Combine(Root, ".run/logs/AdminLoginTests.log");
            Directory.CreateDirectory(Path.GetDirectoryName(log));
            // The script path is single-quoted inside the bash -c string so spaces in Root
            // survive, while args stay unquoted and split into words; "start PromptAdminUI Engage"
            // becomes three arguments.
            var p = Process.Start(new ProcessStartInfo("bash", $"-c \"'{Path.Combine(Root, script)}' {args} >>'{log}' 2>&1\"") { UseShellExecute = false });
            p.WaitForExit();
            Assert.True(p.ExitCode == 0, $"{script} {args} failed; see {log}");
        }

        /// <summary>Registers EngageAdminUI's public key again, with or without password reset by e-mail.</summary>
        public void AllowResetByEmail(bool allow)
        {
            // Trim drops the trailing newline, which would otherwise land inside the JSON string
            // value.
            var key = File.ReadAllText(Path.Combine(Root, ".run/sso/EngageAdminUI.xml")).Trim();
            var body = "{\"AppInfo\":{\"ApplicationId\":\"EngageAdminUI\",\"PublicKeyXml\":\"" + key + "\",\"AllowPasswordResetByEmail\":" + (allow ? "true" : "false") + "}}";
            using (var wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";
                // The reply must contain "Success"; any other answer fails the calling test at
                // this point.
                Assert.Contains("Success", wc.UploadString(Sso + "/application", body));
            }
        }

        /// <summary>The reset code the SSO replacement "mailed" (to its log).</summary>
        public string MailedResetCode(string userId)
        {
            var text = File.ReadAllText(Path.Combine(Root, ".run/ssoserver.log"));
            // The last match is taken, so a user who asked for codes more than once gets the
            // newest one; with no match at all, Last throws.
            return Regex.Matches(text, "reset code for " + Regex.Escape(userId) + " is (\\w+)").Cast<Match>().Last().Groups[1].Value;
        }

        /// <summary>The application a session was opened for, from the SSO replacement's data file.</summary>
        public string SessionApplication(string sessionId) => DataField("SessionId", sessionId, "ApplicationId");

        /// <summary>The application that registered a user, from the SSO replacement's data file.</summary>
        public string RegisteredBy(string userId) => DataField("UserId", userId, "RegisteredBy");

        /// <summary>A field of the entry of the SSO replacement's data file whose key field has the given value.</summary>
        string DataField(string key, string value, string field)
        {
            // The file is read fresh on every call, so it shows what the SSO wrote after the
            // test's own requests.
            var text = File.ReadAllText(Path.Combine(Root, ".run/sso/sso.json"));
            // The pattern expects "name": "value" with one space after the colon and the field
            // later in the same object, because [^}]*? cannot cross a closing brace. Example:
            // {"SessionId": "s1", "ApplicationId": "EngageAdminUI"} with key SessionId and value
            // s1 yields EngageAdminUI.
            var m = Regex.Match(text, "\"" + key + "\": \"" + Regex.Escape(value) + "\"[^}]*?\"" + field + "\": \"(\\w+)\"");
            // Null means no such entry, which the registration test uses to prove nothing was
            // stored.
            return m.Success ? m.Groups[1].Value : null;
        }
    }

    /// <summary>
    /// A small browser: the site's host name in the request (nginx on 127.0.0.1:8083 is used as the proxy, so
    /// no name has to resolve), a cookie jar that keeps cookies by domain, and Web Forms post-backs that send
    /// the page's hidden fields and the shown form's fields.
    /// </summary>
    public class AdminBrowser
    {
        /// <summary>
        /// The container matches cookies by domain, so a cookie set for .engage.localhost by the
        /// admin host is also returned for the rules host.
        /// </summary>
        public readonly CookieContainer Cookies = new CookieContainer();
        /// <summary>
        /// Status, Location and Html describe only the latest reply; each Send overwrites all
        /// three.
        /// </summary>
        public HttpStatusCode Status;
        public string Location, Html = "";

        public string Get(string path, string authorization = null)
        {
            return Send(path, null, authorization);
        }

        /// <summary>Clicks a server button (its id) with the given fields filled in.</summary>
        public string Click(string button, string activeForm, string authorization = null, params string[] fields)
        {
            // The pairs form one flat name, value list: the button id as __EVENTTARGET, the form
            // to run as activeForm, then the caller's fields. They are combined with the page last
            // loaded, so Click needs an earlier Get or Click.
            var body = TestHttp.FormBody(Html, new[] { "__EVENTTARGET", button, "activeForm", activeForm }.Concat(fields).ToArray());
            // The post goes to the form action of the page last loaded, which keeps that page's
            // query string, such as redirectUrl.
            return Send(TestHttp.FormAction(Html), body, authorization);
        }

        public string Field(string id)
        {
            // The id goes into the pattern unescaped, so ids with regex characters would not match
            // as written.
            var m = Regex.Match(Html, "<input[^>]*id=\"" + id + "\"[^>]*>");
            // Gives null when there is no such input and an empty string when the input has no
            // value attribute.
            return m.Success ? TestHttp.Attr(m.Value, "value") ?? "" : null;
        }

        public string Text(string id)
        {
            // Captures only the text up to the first '<' after the element's opening tag, so text
            // after nested markup is not included.
            var m = Regex.Match(Html, "id=\"" + id + "\"[^>]*>([^<]*)<");
            return m.Success ? WebUtility.HtmlDecode(m.Groups[1].Value) : null;
        }

        public Cookie Cookie(string url, string name)
        {
            // The URL's host and path select which stored cookies apply; asking for another host
            // tests the cookie's domain scope.
            return Cookies.GetCookies(new Uri(url))[name];
        }

        string Send(string path, string body, string authorization)
        {
            // The last argument is where the connection goes, while the URI keeps the site's host
            // name.
            var reply = TestHttp.Send(new Uri(AdminSite.Base + path), Cookies, body, authorization, "http://127.0.0.1:8083");
            Status = reply.Status;
            Location = reply.Location;
            // Html is stored for the next Click or Field and also returned to the caller.
            return Html = reply.Html;
        }
    }

    /// <summary>
    /// One AdminSite is shared by every test here and xUnit runs them one at a time, so tests use
    /// fresh user names and put back any SSO setting they change.
    /// </summary>
    public class AdminLoginTests : IClassFixture<AdminSite>
    {
        const string Rules = "http://rules.engage.localhost:8083/RulesAdmin.aspx";
        readonly AdminSite site;

        public AdminLoginTests(AdminSite site)
        {
            this.site = site;
        }

        static string NewUser(string name)
        {
            return name + Guid.NewGuid().ToString("N").Substring(0, 8) + "@example.com";
        }

        static AdminBrowser SignIn(string user, string password, string redirectUrl = Rules)
        {
            var b = new AdminBrowser();
            // The redirect target travels in the page's query string and so reaches the post-back
            // as well.
            b.Get("Login.aspx?redirectUrl=" + Uri.EscapeDataString(redirectUrl));
            b.Click("loginSubmit", "Login", null, "username", user, "password", password);
            return b;
        }

        static AdminBrowser Register(string user, string password, string authorization = null)
        {
            var b = new AdminBrowser();
            b.Get("Login.aspx");
            // The question and answer are fixed here; the challenge-question test depends on
            // exactly these values.
            b.Click("registerSubmit", "Register", authorization, "emailUserRegistration", user, "firstName", "Nina", "lastName", "New",
                "passwordUserRegistration", password, "passwordQuestion", "Favourite colour?", "passwordAnswer", "Blue", "mobileNumber", "555-0100");
            return b;
        }

        [Fact]
        public void OnlyTheShownFormIsPosted()
        {
            // Request.Form is case-insensitive: the sign-in "username" and the reset "userName" must not both be sent.
            Assert.Contains("forms[i].disabled = forms[i].id !== name;", new AdminBrowser().Get("Login.aspx"));
        }

        [Fact]
        public void SignInSetsTheSessionCookieOnTheSiteDomainAndRedirects()
        {
            var b = SignIn("admin@example.com", "Admin2024");
            Assert.Equal(HttpStatusCode.Found, b.Status);
            Assert.Equal(Rules, b.Location);
            // The cookie is asked for on the rules host, not the admin host that set it, which
            // proves it is domain-wide.
            var cookie = b.Cookie("http://rules.engage.localhost/", "SSOSession");
            Assert.NotNull(cookie);
            Assert.Equal(".engage.localhost", cookie.Domain);
            Assert.NotEqual(Guid.Empty, Guid.Parse(cookie.Value));
            // Not for scripts; over plain HTTP it cannot be Secure.
            Assert.True(cookie.HttpOnly);
            Assert.False(cookie.Secure);
            Assert.Equal("EngageAdminUI", site.SessionApplication(cookie.Value));
            // A host outside the domain gets no session cookie.
            Assert.Null(b.Cookie("http://example.com/", "SSOSession"));
        }

        [Fact]
        public void SignInWithTheCallersSignatureOpensTheSessionForTheCallersApplication()
        {
            string header;
            using (var subscriber = new GuestProfileService.ServiceInterface.SubscriptionApp("SubscriberService"))
                header = Wellato.SSO.CSSOAuth.CreateAuthHeader(subscriber);
            var b = new AdminBrowser();
            b.Get("Login.aspx", header);
            b.Click("loginSubmit", "Login", header, "username", "admin@example.com", "password", "Admin2024");
            // Without redirectUrl the page stays and reports the outcome in its message field.
            Assert.Equal("Success", b.Field("message"));
            Assert.Equal("SubscriberService", site.SessionApplication(b.Cookie(AdminSite.Base, "SSOSession").Value));
        }

        [Fact]
        public void SignInDoesNotRedirectToAForeignHost()
        {
            var b = SignIn("admin@example.com", "Admin2024", "http://evil.example.com/RulesAdmin.aspx");
            // The refused redirect only stops the 302; sign-in itself still succeeds, as the
            // message and cookie show.
            Assert.Equal(HttpStatusCode.OK, b.Status);
            Assert.Null(b.Location);
            Assert.Equal("Success", b.Field("message"));
            Assert.NotNull(b.Cookie(AdminSite.Base, "SSOSession"));
        }

        [Fact]
        public void WrongPasswordShowsTheLoginStatus()
        {
            var b = SignIn("admin@example.com", "Wrong2024");
            Assert.Equal(HttpStatusCode.OK, b.Status);
            Assert.Equal("Invalid user ID or password", b.Field("message"));
            Assert.Null(b.Cookie(AdminSite.Base, "SSOSession"));
        }

        [Fact]
        public void TemporaryPasswordMustBeUpdated()
        {
            // Someone else signed in before in the same browser: their cookie is there.
            var b = SignIn("admin@example.com", "Admin2024");
            var adminCookie = b.Cookie(AdminSite.Base, "SSOSession").Value;
            // Reloading the page gives fresh hidden fields and a form action with redirectUrl
            // before the second sign-in.
            b.Get("Login.aspx?redirectUrl=" + Uri.EscapeDataString(Rules));
            b.Click("loginSubmit", "Login", null, "username", "temp@example.com", "password", "Temp2024");
            Assert.Equal("Update", b.Field("activeForm"));
            // While the password still has to be updated, no new session cookie is issued; the
            // earlier user's cookie stays.
            Assert.Equal(adminCookie, b.Cookie(AdminSite.Base, "SSOSession").Value);

            // A password that is too short is refused and the update form stays shown.
            b.Click("updateSubmit", "Update", null, "updatePassword1", "short");
            Assert.Equal("The password must have at least 8 characters, with letters and digits", b.Field("message"));

            b.Click("updateSubmit", "Update", null, "updatePassword1", "Porto2025");
            Assert.Equal(HttpStatusCode.Found, b.Status);
            Assert.Equal(Rules, b.Location);
            // Only after the update does a new session replace the earlier user's cookie.
            Assert.NotEqual(adminCookie, b.Cookie(AdminSite.Base, "SSOSession").Value);
            // The new password now signs in, the temporary one is refused, and the other account
            // is unaffected.
            Assert.Equal(HttpStatusCode.Found, SignIn("temp@example.com", "Porto2025").Status);
            Assert.Equal("Invalid user ID or password", SignIn("temp@example.com", "Temp2024").Field("message"));
            Assert.Equal(HttpStatusCode.Found, SignIn("admin@example.com", "Admin2024").Status);
        }

        [Fact]
        public void ForgotPasswordSendsAResetCodeThatResetsThePassword()
        {
            var user = NewUser("code");
            Register(user, "Nina2025x");
            // Reset by e-mail is switched on only for this test; the finally block switches it off
            // again, because the challenge-question test needs it off.
            site.AllowResetByEmail(true);
            try
            {
                var b = new AdminBrowser();
                b.Get("Login.aspx");
                b.Click("forgotSubmit", "Forgot", null, "email", user);
                Assert.Equal("Reset", b.Field("activeForm"));
                Assert.StartsWith("A reset code has been sent to " + user, b.Text("instructions"));

                // A wrong code first, to check that it is refused before the real code is used.
                b.Click("resetSubmit", "Reset", null, "userName", user, "resetToken", "WRONG123", "newPassword", "Nina2026x");
                Assert.Equal("The reset code or answer is not correct", b.Field("message"));

                // The real code is read from the SSO's log, where it was written instead of being
                // mailed.
                b.Click("resetSubmit", "Reset", null, "userName", user, "resetToken", site.MailedResetCode(user), "newPassword", "Nina2026x");
                Assert.Equal("Your password has been reset. Please log in with your new password.", b.Field("message"));
                Assert.Equal(HttpStatusCode.Found, SignIn(user, "Nina2026x").Status);
            }
            finally
            {
                site.AllowResetByEmail(false);
            }
        }

        [Fact]
        public void ForgotPasswordWithoutMailAsksTheChallengeQuestion()
        {
            var user = NewUser("answer");
            Register(user, "Nina2025x");
            var b = new AdminBrowser();
            b.Get("Login.aspx");
            b.Click("forgotSubmit", "Forgot", null, "email", user);
            Assert.Equal("Reset", b.Field("activeForm"));
            Assert.Equal("Favourite colour?", b.Text("instructions"));

            // The answer is sent as "blue" while "Blue" was registered, so the check accepts a
            // different case.
            b.Click("resetSubmit", "Reset", null, "userName", user, "resetToken", "blue", "newPassword", "Nina2027x");
            Assert.Equal("Your password has been reset. Please log in with your new password.", b.Field("message"));
            Assert.Equal(HttpStatusCode.Found, SignIn(user, "Nina2027x").Status);
        }

        [Fact]
        public void ForgotPasswordOfAnUnknownUserShowsTheError()
        {
            var b = new AdminBrowser();
            b.Get("Login.aspx");
            b.Click("forgotSubmit", "Forgot", null, "email", NewUser("nobody"));
            Assert.Equal("An error occurred trying to retrieve your password recovery options. Please contact the site administrator for assistance.", b.Field("message"));
        }

        [Fact]
        public void RegisterWithoutSuperSignatureIsSignedByTheSite()
        {
            var user = NewUser("plain");
            // The weak password is rejected before anything is stored, so the same user can
            // register right after.
            Assert.Equal("The password must have at least 8 characters, with letters and digits", Register(user, "weak").Text("messageUserRegistration"));
            Assert.Equal("User " + user + " is registered", Register(user, "Nina2025x").Text("messageUserRegistration"));
            // A second registration with the same name reports the duplicate.
            Assert.Equal("The user is already registered", Register(user, "Nina2025x").Text("messageUserRegistration"));
            Assert.Equal("EngageAdminUI", site.RegisteredBy(user));
            Assert.Equal(HttpStatusCode.Found, SignIn(user, "Nina2025x").Status);
        }

        [Fact]
        public void RegisterWithATrustedSuperSignatureIsSignedByTheTrustedApp()
        {
            string header;
            using (var subscriber = new GuestProfileService.ServiceInterface.SubscriptionApp("SubscriberService"))
                header = Wellato.SSO.CSSOAuth.CreateAuthHeader(subscriber);
            var user = NewUser("super");
            Assert.Equal("User " + user + " is registered", Register(user, "Nina2025x", header).Text("messageUserRegistration"));
            Assert.Equal("SubscriberService", site.RegisteredBy(user));

            // An app the site does not trust: the site signs itself.
            var stranger = NewUser("stranger");
            // A header from an app the site does not know; registration still goes through, signed
            // as the site.
            Register(stranger, "Nina2025x", "CSSO id=Stranger,nonce=AAAAAAAAAAAAAAAAAAAAAA==,sig=AAAA");
            Assert.Equal("EngageAdminUI", site.RegisteredBy(stranger));

            // A trusted app's name with a signature that is not its own: the SSO refuses it.
            var forged = NewUser("forged");
            // A trusted app's name with a bad signature: registration fails and no user entry
            // exists afterwards.
            Assert.Equal("An error occurred while registering you. Please contact the site administrator for assistance.",
                Register(forged, "Nina2025x", "CSSO id=SubscriberService,nonce=AAAAAAAAAAAAAAAAAAAAAA==,sig=AAAA").Text("messageUserRegistration"));
            Assert.Null(site.RegisteredBy(forged));
        }

        [Fact]
        public void AuthenticationHelperAcceptsASignedInSessionWithItsRoleAndPermissions()
        {
            var sessionId = Guid.Parse(SignIn("admin@example.com", "Admin2024").Cookie(AdminSite.Base, "SSOSession").Value);
            // The site's app class is looked up by name in the site's assembly and created with
            // the application id as its constructor argument.
            var app = (Wellato.SSO.BaseApp)Activator.CreateInstance(typeof(PromptAdmin.UI.Global).Assembly.GetType("PromptAdmin.UI.EngageAdminUIApp"), "EngageAdminUI");
            var sso = new Wellato.SSO.AuthenticationHelper(app, AdminSite.Sso);
            var session = sso.Authenticate(Wellato.SSO.CSSOAuth.CreateAuthHeader(app), sessionId, out var message);
            // The tuple compares message and session id in one assertion.
            Assert.Equal(("Authentication succeeded", sessionId), (message, session.SessionId));
            Assert.Equal("Administrator", sso.GetRole(session.UserId));
            Assert.True(sso.VerifyPermission(session.UserId, "Rules", "write"));
            Assert.False(sso.VerifyPermission(session.UserId, "Rules", "delete"));
            // Without a value the permission's name alone is matched.
            Assert.True(sso.VerifyPermission(session.UserId, "Rules", null));
            Assert.False(sso.VerifyPermission(session.UserId, "Templates", null));

            // An unknown session id gives back a session whose id is Guid.Empty, not an exception.
            Assert.Equal(Guid.Empty, sso.Authenticate(Wellato.SSO.CSSOAuth.CreateAuthHeader(app), Guid.NewGuid(), out message).SessionId);
        }

        [Fact]
        public void AClientBoundOnceSignsEachRequestAnew()
        {
            var listener = new HttpListener();
            // Random port from 20000 to 29999, since the upper bound of Next is exclusive.
            var prefix = "http://127.0.0.1:" + new Random().Next(20000, 30000) + "/";
            listener.Prefixes.Add(prefix);
            listener.Start();
            var headers = new List<string>();
            var serve = new System.Threading.Thread(() =>
            {
                // The listener thread answers exactly two requests, one for each client call, then
                // ends, so Join can return.
                for (int i = 0; i < 2; i++)
                {
                    var context = listener.GetContext();
                    // The list is read only after Join, so the main thread sees both headers the
                    // listener thread added.
                    headers.Add(context.Request.Headers["Authorization"]);
                    // A JSON string body, so Get<string> can deserialize the reply.
                    var bytes = Encoding.UTF8.GetBytes("\"ok\"");
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                    context.Response.Close();
                }
            });
            serve.Start();
            try
            {
                var client = new ServiceStack.JsonServiceClient(prefix);
                using (var subscriber = new GuestProfileService.ServiceInterface.SubscriptionApp("SubscriberService"))
                {
                    Wellato.SSO.RequestHelper.BindCSSOHeader(ref client, subscriber);
                    client.Get<string>("/one");
                    client.Get<string>("/two");
                }
                serve.Join();
            }
            finally
            {
                listener.Close();
            }
            Assert.Equal(2, headers.Count);
            Assert.All(headers, h => Assert.StartsWith("CSSO id=SubscriberService", h));
            // Both headers name the same app but differ, which shows each request was signed
            // again, not that one header was reused.
            Assert.NotEqual(headers[0], headers[1]);
        }

        [Fact]
        public void RulesAdminAndIdentityRender()
        {
            var b = new AdminBrowser();
            // RulesAdmin shows its configured service addresses; both the prompt and sign-in ones
            // are checked.
            Assert.Contains("Prompt service: http://127.0.0.1:8081/", b.Get("RulesAdmin.aspx"));
            Assert.Equal(HttpStatusCode.OK, b.Status);
            Assert.Contains("Sign-in service: http://127.0.0.1:8090", b.Html);
            Assert.Contains("<p>Prompt administration</p>", b.Get("Identity.aspx"));
            Assert.Equal(HttpStatusCode.OK, b.Status);
        }

        /// <summary>
        /// Allowed: http or https URLs whose host is engage.localhost or ends in .engage.localhost.
        /// Refused: other hosts, look-alike suffixes, protocol-relative and non-http schemes, a
        /// backslash before '@', embedded CR LF, and the empty string.
        /// </summary>
        [Theory]
        [InlineData("http://rules.engage.localhost:8083/RulesAdmin.aspx", true)]
        [InlineData("https://engage.localhost/", true)]
        [InlineData("http://admin.engage.localhost/x?y=1", true)]
        [InlineData("http://evil.example.com/", false)]
        [InlineData("http://engage.localhost.evil.com/", false)]
        [InlineData("http://evilengage.localhost/", false)]
        [InlineData("//evil.example.com/", false)]
        [InlineData("javascript:alert(1)", false)]
        [InlineData("ftp://engage.localhost/", false)]
        [InlineData("http://evil.example.com\\@engage.localhost/", false)]
        [InlineData("http://engage.localhost/\r\nSet-Cookie: a=b", false)]
        [InlineData("", false)]
        public void RedirectIsAllowedOnlyToTheSiteDomain(string url, bool allowed)
        {
            var page = new PromptAdmin.UI.Login();
            // The page is created without a request, so its non-public domain field is set
            // directly before the check is called.
            typeof(PromptAdmin.UI.Login).GetField("domain", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(page, ".engage.localhost");
            // IsRedirectAllowed is non-public and is called through reflection with the URL as its
            // one argument.
            var check = typeof(PromptAdmin.UI.Login).GetMethod("IsRedirectAllowed", BindingFlags.NonPublic | BindingFlags.Instance);
            Assert.Equal(allowed, (bool)check.Invoke(page, new object[] { url }));
        }
    }
}
