/*
 * Starts two StubServer instances on free loopback ports, both serving one temp copy of the test
 * data. It then sets the environment variables that the app and DAV read for their iCloud, web.de
 * and Google endpoints and for the OAuth client. GoogleSignIn performs the authorize-and-token
 * exchange over HTTP. Dispose stops both servers and deletes the copy. The assembly attribute
 * turns off parallel test runs, since all tests share these process-wide variables and the app's
 * home folder.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Servers;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Copies stubs/Servers/data to a temp folder (photo URLs moved to the real port) and serves
    /// it twice on free ports: Server plays iCloud and Google, WebDe plays web.de. The settings
    /// (environment variables) point at them, so every DAV made afterwards uses them.
    /// </summary>
    public class ServerFixture : IDisposable
    {
        public const string ICloudUser = "john.appleseed@icloud.com";
        public const string ICloudPassword = "abcd-efgh-ijkl-mnop";
        public const string GoogleUser = "jane.doe@gmail.com";

        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "stubdata-" + Guid.NewGuid().ToString("N"));
        public readonly StubServer Server;
        public readonly StubServer WebDe;

        public ServerFixture()
        {
            // Both servers are built before the copy because the .vcf rewrite below needs Server's
            // port.
            Server = new StubServer(DataDir, FreePort());
            WebDe = new StubServer(DataDir, FreePort());
            string source = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(source, "stubs", "Servers", "data")))
            {
                // Walks up from the output folder until the data folder is found; the trailing
                // separator is trimmed first, since otherwise GetDirectoryName would return the
                // same folder.
                source = Path.GetDirectoryName(source.TrimEnd(Path.DirectorySeparatorChar));
            }
            source = Path.Combine(source, "stubs", "Servers", "data");
            foreach (string file in Directory.GetFiles(source, "*", SearchOption.AllDirectories))
            {
                string target = DataDir + file.Substring(source.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                if (file.EndsWith(".vcf"))
                {
                    // Card files have their fixed photo host and port rewritten to Server's actual
                    // port, so photo URLs reach the running server; other files are copied byte
                    // for byte.
                    File.WriteAllText(target, File.ReadAllText(file).Replace("127.0.0.1:8080", "127.0.0.1:" + Server.Port));
                }
                else
                {
                    File.Copy(file, target);
                }
            }
            Server.Start();
            WebDe.Start();
            // Set after both servers start, so any DAV built later uses these URLs.
            Environment.SetEnvironmentVariable("ICLOUD_CONTACTS_URL", Server.Url);
            Environment.SetEnvironmentVariable("ICLOUD_CALENDARS_URL", Server.Url);
            Environment.SetEnvironmentVariable("WEBDE_CONTACTS_URL", WebDe.Url);
            Environment.SetEnvironmentVariable("WEBDE_CALENDARS_URL", WebDe.Url);
            Environment.SetEnvironmentVariable("GOOGLE_CARDDAV_URL", Server.Url + ".well-known/carddav");
            Environment.SetEnvironmentVariable("GOOGLE_AUTH_URL", Server.Url + "authorize");
            Environment.SetEnvironmentVariable("GOOGLE_TOKEN_URL", Server.Url + "token");
            Environment.SetEnvironmentVariable("GOOGLE_CLIENT_ID", "stub-client");
            Environment.SetEnvironmentVariable("GOOGLE_CLIENT_SECRET", "stub-secret");
        }

        /// <summary>
        /// Signs GoogleUser in as the sign-in screen does; returns the access and refresh tokens.
        /// </summary>
        public string[] GoogleSignIn()
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(Server.Url + "authorize?response_type=code&client_id=stub-client&redirect_uri=" +
                Uri.EscapeDataString("http://localhost/cb") + "&login_hint=" + Uri.EscapeDataString(GoogleUser) + "&state=s");
            // The authorize reply redirects to the callback with the code; following it would
            // leave that Location header unread.
            req.AllowAutoRedirect = false;
            string location;
            using (WebResponse r = req.GetResponse())
            {
                location = r.Headers["Location"];
            }
            // The code runs from just after code= up to the next & or to the end of the URL.
            string code = location.Substring(location.IndexOf("code=") + 5).Split('&')[0];
            using (WebClient wc = new WebClient())
            {
                wc.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
                string json = wc.UploadString(Server.Url + "token", "grant_type=authorization_code&code=" + code + "&redirect_uri=x&client_id=stub-client&client_secret=stub-secret");
                return new[] { Field(json, "access_token"), Field(json, "refresh_token") };
            }
        }

        private static string Field(string json, string name)
        {
            // The 4 covers the two quotes around the name, the colon and the opening quote of the
            // value. For access_token (12 characters), the prefix is 16 characters long, and start
            // points at the value's first character.
            int start = json.IndexOf("\"" + name + "\":\"") + name.Length + 4;
            return json.Substring(start, json.IndexOf('"', start) - start);
        }

        private static int FreePort()
        {
            // Port 0 lets the system pick a free port; the listener is stopped so that the server
            // can bind that port next.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Dispose()
        {
            Server.Stop();
            WebDe.Stop();
            // Removes the shared data copy, which includes any files the servers wrote into it.
            Directory.Delete(DataDir, true);
        }
    }
}
