/*
 * Starts the web app once for a whole test collection and gives tests HTTP helpers to call it. The
 * constructor takes a free port, runs run.sh with that port and a fresh temporary directory, and
 * waits for the script to exit. xUnit shares the one instance with every class marked
 * [Collection("host")] and disposes it at the end. Send builds raw requests, Json parses the
 * answer on top of Send, and Invoke asserts a 200 on top of Json. RemoteUrl adds a second nginx on
 * the same fastcgi port, and Dispose kills each process whose pid file lies directly in Dir.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace PelneLia.Tests
{
    /// <summary>
    /// Starts the program once for all tests with run.sh (nginx + fastcgi-mono-server4 on free
    /// 127.0.0.1 ports, BuilderRoot on a temporary copy of stubs/builder) and stops it at the end.
    /// </summary>
    public class Host : IDisposable
    {
        /// <summary>
        /// Two directories above the test binary's base directory; run.sh is looked up here.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", ".."));

        /// <summary>
        /// A Guid in "N" form (32 hex digits, no hyphens) keeps each Host's files apart from other
        /// runs; run.sh gets this as its second argument.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "pelnelia-tests-" + Guid.NewGuid().ToString("N"));

        public readonly string Url;

        /// <summary>
        /// Redirects are not followed, so tests see 3xx answers themselves, and no cookie container
        /// is kept, so each request carries only the headers passed to Send.
        /// </summary>
        public readonly HttpClient Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });

        public Host()
        {
            var port = FreePort();
            Url = "http://127.0.0.1:" + port;
            // The path and Dir are quoted so paths with spaces survive bash; the constructor
            // blocks until the script returns, so the servers must be running in the background by
            // then for the first test to reach them.
            var run = Process.Start(new ProcessStartInfo("bash", string.Format("\"{0}\" {1} \"{2}\"", Path.Combine(Root, "run.sh"), port, Dir)) { UseShellExecute = false });
            run.WaitForExit();
        }

        public string Project
        {
            get { return Path.Combine(Dir, "builder", "Projects", "Sample"); }
        }

        /// <summary>
        /// Asks the OS for an ephemeral loopback port by binding port 0, then checks that port + 1
        /// can also be bound, because RemoteUrl points at the fastcgi server on Url's port + 1. For
        /// example, if the OS gives 41000 and 41001 binds, 41000 is returned; if 41001 is taken,
        /// the loop asks again. Both listeners are stopped before returning.
        /// </summary>
        static int FreePort()
        {
            while (true)
            {
                var l = new TcpListener(IPAddress.Loopback, 0);
                l.Start();
                var port = ((IPEndPoint)l.LocalEndpoint).Port;
                l.Stop();
                try
                {
                    var next = new TcpListener(IPAddress.Loopback, port + 1);
                    next.Start();
                    next.Stop();
                    return port;
                }
                catch (SocketException)
                {
                }
            }
        }

        /// <summary>
        /// Headers come in name/value pairs; an odd trailing name is dropped because the loop needs
        /// i + 1 inside the array. TryAddWithoutValidation passes values unchecked, and .Result
        /// blocks until the answer arrives.
        /// </summary>
        public HttpResponseMessage Send(string method, string path, string body = null, string contentType = "application/json", params string[] headers)
        {
            var request = new HttpRequestMessage(new HttpMethod(method), Url + path);
            if (body != null)
                request.Content = new StringContent(body, Encoding.UTF8, contentType);
            for (var i = 0; i + 1 < headers.Length; i += 2)
                request.Headers.TryAddWithoutValidation(headers[i], headers[i + 1]);
            return Client.SendAsync(request).Result;
        }

        /// <summary>The answer's status and its body parsed as JSON (null when it is not JSON).</summary>
        public Tuple<int, JToken> Json(string method, string path, object body = null)
        {
            // A string body is sent as it is, for example "{}"; any other object is serialized
            // with JToken.FromObject; null sends no content.
            var response = Send(method, path, body == null ? null : body as string ?? JToken.FromObject(body).ToString());
            var text = response.Content.ReadAsStringAsync().Result;
            JToken json = null;
            // Any parse failure, such as an empty body or an HTML error page, leaves json null
            // rather than failing the test here.
            try
            {
                json = JToken.Parse(text);
            }
            catch (Exception)
            {
            }
            return Tuple.Create((int)response.StatusCode, json);
        }

        /// <summary>POST /_invoke/{method} with JSON arguments; the answer's "d".</summary>
        public JToken Invoke(string method, object args)
        {
            var r = Json("POST", "/_invoke/" + method, args);
            // The assertion message carries the parsed body, so a failing call shows the server's
            // error text.
            Assert.True(r.Item1 == 200, method + ": " + r.Item2);
            return r.Item2["d"];
        }

        /// <summary>
        /// A second nginx (pid in Dir, so Dispose stops it) before the same fastcgi port that gives the
        /// app REMOTE_ADDR 10.1.2.3, so that its requests do not look local.
        /// </summary>
        public string RemoteUrl()
        {
            var dir = Path.Combine(Dir, "remote");
            var port = FreePort();
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "nginx.conf"), string.Format("daemon off; pid {0}.pid; events {{}} http {{ access_log off; " +
                "client_body_temp_path {0}/b; fastcgi_temp_path {0}/f; proxy_temp_path {0}/p; uwsgi_temp_path {0}/u; scgi_temp_path {0}/s; " +
                "server {{ listen 127.0.0.1:{1}; root {2}; location / {{ fastcgi_pass 127.0.0.1:{3}; include /etc/nginx/fastcgi_params; " +
                "fastcgi_param REMOTE_ADDR 10.1.2.3; fastcgi_param PATH_INFO \"\"; fastcgi_param SCRIPT_FILENAME $document_root$fastcgi_script_name; }} }} }}",
                dir, port, Path.Combine(Dir, "web"), new Uri(Url).Port + 1));
            // Not waited on: with "daemon off" nginx stays in the foreground until Dispose kills
            // it.
            Process.Start(new ProcessStartInfo("nginx", string.Format("-e {0}/error.log -c {0}/nginx.conf -p {0}", dir)) { UseShellExecute = false });
            // Polls for up to 50 × 100 ms = 5 s for the pid file; the URL is returned even if the
            // file never appears.
            for (var i = 0; i < 50 && !File.Exists(dir + ".pid"); i++)
                System.Threading.Thread.Sleep(100);
            return "http://127.0.0.1:" + port;
        }

        public string ReadProjectFile(string relativePath)
        {
            return File.ReadAllText(Path.Combine(Project, relativePath));
        }

        public void Dispose()
        {
            // SIGTERM, so that nginx stops its workers too.
            Process.Start("bash", string.Format("-c \"kill $(cat '{0}'/*.pid)\"", Dir)).WaitForExit();
        }
    }

    /// <summary>
    /// Ties the name "host" to the Host fixture, so each test class with [Collection("host")] gets
    /// the same instance.
    /// </summary>
    [CollectionDefinition("host")]
    public class HostCollection : ICollectionFixture<Host>
    {
    }
}
