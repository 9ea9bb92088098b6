/*
 * Tests the app's service endpoints under /_invoke and /appservices, plus the placeholder images
 * and the site map, through the shared Host. Text and SetCookie read a reply's body and its first
 * Set-Cookie header. SignIn posts credentials to login and keeps only the cookie pair, which later
 * requests send as a Cookie header to act as that user. Calls made through host.Invoke carry no
 * cookie and run unauthenticated. Two tests change files on disk, the theme template and the
 * builder's studio.json; the template is always put back in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelneLia.Tests
{
    /// <summary>
    /// Tests in the same xUnit collection share the Host fixture and run one at a time.
    /// </summary>
    [Collection("host")]
    public class AppServicesTests
    {
        readonly Host host;

        public AppServicesTests(Host host)
        {
            this.host = host;
        }

        static string Text(HttpResponseMessage r)
        {
            // Blocks on the asynchronous read, so each test stays synchronous.
            return r.Content.ReadAsStringAsync().Result;
        }

        static string SetCookie(HttpResponseMessage r)
        {
            // GetValues throws when no Set-Cookie header exists, so call this only on replies that
            // set a cookie.
            return r.Headers.GetValues("Set-Cookie").First();
        }

        /// <summary>Signs in and answers the forms authentication cookie ("name=value").</summary>
        string SignIn(string user, string password)
        {
            var r = host.Send("POST", "/_invoke/login", "{\"username\":\"" + user + "\",\"password\":\"" + password + "\"}");
            // Keeps the text before the first ';', dropping attributes such as path and expiry.
            // The request JSON is built by joining strings, so the user name and password must not
            // contain quotes.
            return SetCookie(r).Split(';')[0];
        }

        [Fact]
        public void LoginAnswersTheTicketAndWrongPasswordFalse()
        {
            var r = host.Send("POST", "/_invoke/login", "{\"username\":\"admin\",\"password\":\"admin123\"}");
            // A successful login answers d with the user's name and a non-empty access_token, and
            // sets the AUTH cookie.
            var d = JToken.Parse(Text(r))["d"];
            Assert.Equal("admin", (string)d["name"]);
            Assert.False(string.IsNullOrEmpty((string)d["access_token"]));
            Assert.Contains("AUTH=", SetCookie(r));

            r = host.Send("POST", "/_invoke/login", "{\"username\":\"admin\",\"password\":\"wrong\"}");
            // A wrong password answers d = false and sets no cookie, so SetCookie is not used on
            // this reply.
            Assert.False((bool)JToken.Parse(Text(r))["d"]);
            Assert.False(r.Headers.Contains("Set-Cookie"));
        }

        [Fact]
        public void LogoutClearsTheCookie()
        {
            // After the body and content type, host.Send takes header name/value pairs; here the
            // only header is the signed-in cookie.
            var r = host.Send("POST", "/_invoke/logout", null, null, "Cookie", SignIn("user", "user123"));
            Assert.Equal(200, (int)r.StatusCode);
            // Logout overwrites the cookie with one whose expiry is the value the test expects,
            // which clears it.
            Assert.Contains("expires=Tue, 12 Oct 1999", SetCookie(r));
        }

        [Fact]
        public void RolesAreTheSignedInUsers()
        {
            var r = host.Send("POST", "/_invoke/roles", null, null, "Cookie", SignIn("admin", "admin123"));
            // Signed in as admin, the roles are just Administrators. Without a cookie, the list is
            // empty.
            Assert.Equal(new[] { "Administrators" }, JToken.Parse(Text(r))["d"].ToObject<string[]>());
            Assert.Empty(host.Invoke("roles", null));
        }

        [Fact]
        public void GetIdentityWritesTheTicketOrRedirectsToLogin()
        {
            // With a valid cookie and a browser User-Agent, the reply is an HTML page whose script
            // passes the user's identity to addidentity.
            var r = host.Send("GET", "/_invoke/getidentity?force=false", null, null, "Cookie", SignIn("user", "user123"), "User-Agent", "Mozilla/5.0");
            var html = Text(r);
            Assert.Equal(200, (int)r.StatusCode);
            Assert.Contains("window.CloudOnTime.invoke('addidentity'", html);
            Assert.Contains("\"name\":\"user\"", html);

            r = host.Send("GET", "/_invoke/getidentity?force=false", null, null, "User-Agent", "Mozilla/5.0");
            // Without a cookie, the reply redirects to login, carrying the encoded request path as
            // ReturnUrl.
            Assert.Equal(302, (int)r.StatusCode);
            Assert.Equal("/login?ReturnUrl=%2f_invoke%2fgetidentity%3fforce%3dfalse&_accMan=login", r.Headers.Location.OriginalString);
        }

        [Fact]
        public void ApplicationErrorAnswersServiceRequestErrorJson()
        {
            // getidentity's HandleException rethrows; with no User-Agent its ticket page fails
            var r = host.Send("GET", "/_invoke/getidentity?force=false", null, null, "Cookie", SignIn("user", "user123"));
            Assert.Equal(500, (int)r.StatusCode);
            Assert.Equal("application/json", r.Content.Headers.ContentType.MediaType);
            // The error JSON carries the exception's type name in ExceptionType.
            Assert.Equal("System.NullReferenceException", (string)JToken.Parse(Text(r))["ExceptionType"]);
            // an HttpException keeps its code: the dispatcher's 405, which getidentity rethrows
            Assert.Equal(405, (int)host.Send("PUT", "/_invoke/getidentity?force=false").StatusCode);
        }

        [Fact]
        public void ThemesListTheThemesAndAccents()
        {
            var d = host.Invoke("themes", null);
            Assert.Equal(new[] { "Light" }, d["themes"].ToObject<string[]>());
            Assert.Equal(new[] { "Aquarium" }, d["accents"].ToObject<string[]>());
        }

        [Fact]
        public void AddonIsInvokedByTypeOrAll()
        {
            // The add-on gets the method name and args and sends them back. Type All also reaches
            // it, and an unknown type answers null.
            var d = host.Invoke("addon", new { type = "AppBuilder", method = "hello", args = new { x = 1 } });
            Assert.Equal("hello", (string)d["method"]);
            Assert.Equal(1, (int)d["args"]["x"]);
            Assert.Equal("hi", (string)host.Invoke("addon", new { type = "All", method = "hi" })["method"]);
            Assert.Equal(JTokenType.Null, host.Invoke("addon", new { type = "Nope", method = "hi" }).Type);
        }

        [Fact]
        public void PermalinksAreSavedListedRemovedPerUser()
        {
            var cookie = SignIn("admin", "admin123");
            // Posts with admin's cookie and returns d as a JArray; the as cast gives null when d
            // is not an array.
            Func<string, string, JArray> invoke = (method, body) =>
                JToken.Parse(Text(host.Send("POST", "/_invoke/" + method, body, "application/json", "Cookie", cookie)))["d"] as JArray;
            invoke("savepermalink", "{\"link\":\"/pages/p1?a=1\",\"html\":\"<b>1</b>\"}");
            invoke("savepermalink", "{\"link\":\"/pages/p2\",\"html\":\"<b>2</b>\"}");
            var links = invoke("listallpermalinks", null);
            // The list starts with the newest link, so p2, saved last, comes before p1.
            Assert.Equal(new[] { "/pages/p2", "/pages/p1?a=1" }, links.Select(l => (string)l["link"]).Take(2));
            Assert.Equal("<b>1</b>", (string)links[1]["html"]);
            // Saving a link with empty html removes that link from the list.
            invoke("savepermalink", "{\"link\":\"/pages/p1?a=1\",\"html\":\"\"}");
            Assert.DoesNotContain(invoke("listallpermalinks", null), l => (string)l["link"] == "/pages/p1?a=1");
            // another user's list is their own
            Assert.DoesNotContain(host.Invoke("listallpermalinks", null), l => (string)l["link"] == "/pages/p2");
        }

        [Fact]
        public void EncodePermalinkEncodesTheQuery()
        {
            // With rooted false the answer is a path. With rooted true it is prefixed with
            // host.Url, and a leading slash is added to a link given without one.
            Assert.Equal("/pages/a?_link=eD0xJnk9Mg", (string)host.Invoke("encodepermalink", new { link = "/pages/a?x=1&y=2", rooted = false }));
            Assert.Equal(host.Url + "/pages/a?_link=eD0x", (string)host.Invoke("encodepermalink", new { link = "pages/a?x=1", rooted = true }));
        }

        [Fact]
        public void GetSurveyAnswersTheDefinitionOrAnError()
        {
            Assert.Equal("Sample Survey", (string)host.Invoke("getsurvey", new { name = "sample" })["text"]);
            var r = host.Json("POST", "/_invoke/getsurvey", new { name = "nosuch" });
            Assert.Equal(404, r.Item1);
            Assert.Equal("Survey 'nosuch' does not exist.", (string)r.Item2["d"]["Message"]);
        }

        [Fact]
        public void AppBuilderRegWritesTheRegistrationToStudioJson()
        {
            // Keys the endpoint does not use, such as other, are left out of the answer.
            var d = host.Invoke("appbuilderreg", new { activationCode = "ABC-123", studioPort = "9090", other = "x" });
            Assert.Null(d["other"]);
            // The registration is written to studio.json in the builder folder, along with the
            // action name and the builder version.
            var studio = JObject.Parse(File.ReadAllText(Path.Combine(host.Dir, "builder", "studio.json")));
            Assert.Equal("register", (string)studio["action"]);
            Assert.Equal("ABC-123", (string)studio["args"]["activationCode"]);
            Assert.Equal("8.9.0.0", (string)studio["builderVersion"]);
        }

        /// <summary>
        /// Expected stylesheet for theme Light with accent Aquarium, the same for both URL forms
        /// tested below.
        /// </summary>
        const string LightAquariumCss = "@font-face{font-family:'Material Icons';src:url(/fonts/MaterialIcons-Regular.woff2?v=1.0.0.0) format('woff2')}" +
            "body{background-color:#f0fafb;color:#212121}.app-bar{background-color:#00838f;color:#ffffff}";

        [Fact]
        public void ThemeAndTouchThemeStylesheetAnswerTheGeneratedCssOr400()
        {
            foreach (var url in new[] { "/appservices/theme?theme=Light&accent=Aquarium", "/appservices/touch-theme.Light.Aquarium.css" })
            {
                var r = host.Send("GET", url);
                Assert.Equal("text/css", r.Content.Headers.ContentType.MediaType);
                Assert.Equal(LightAquariumCss, Text(r));
            }
            // A theme request without an accent answers 400.
            Assert.Equal(400, (int)host.Send("GET", "/appservices/theme?theme=Light").StatusCode);
            // without the template the stylesheet is empty
            var template = Path.Combine(host.Dir, "web", "css", "daf", "touch-theme.css");
            // Moves the template aside and restores it in the finally block, so later theme
            // requests still find it.
            File.Move(template, template + ".bak");
            try
            {
                var r = host.Send("GET", "/appservices/theme?theme=NoTemplate&accent=NoTemplate");
                Assert.Equal(200, (int)r.StatusCode);
                Assert.Equal("", Text(r));
            }
            finally
            {
                File.Move(template + ".bak", template);
            }
        }

        [Fact]
        public void PlaceholderIsABlankPngOfTheSize()
        {
            // The size is taken from the file name, as width x height.
            var r = host.Send("GET", "/placeholder/120x45.png");
            Assert.Equal("image/png", r.Content.Headers.ContentType.MediaType);
            var png = r.Content.ReadAsByteArrayAsync().Result;
            // IHDR: width and height, big-endian, at bytes 16 and 20
            Assert.Equal(120, (png[18] << 8) | png[19]);
            Assert.Equal(45, (png[22] << 8) | png[23]);
            // A name that is not in the width x height form answers 400.
            Assert.Equal(400, (int)host.Send("GET", "/placeholder/big").StatusCode);
        }

        [Fact]
        public void SiteMapHidesTheOtherDevicesNodes()
        {
            // The site map is plain text with one node title per line. A desktop User-Agent gets
            // the Desktop node and an iPhone one the Touch node; both get About.
            var desktop = Text(host.Send("GET", "/sitemap.aspx", null, null, "User-Agent", "Mozilla/5.0 (X11; Linux x86_64)"));
            Assert.Equal(new[] { "Desktop", "About" }, desktop.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            var touch = Text(host.Send("GET", "/sitemap.aspx", null, null, "User-Agent", "Mozilla/5.0 (iPhone; CPU iPhone OS 16_0)"));
            Assert.Equal(new[] { "Touch", "About" }, touch.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
