/*
 * Integration tests start a loopback HTTP listener on a free port in the constructor, serving
 * canned metadata until Dispose closes it. Each test writes or deletes the shared sites file, runs
 * the compiled program as a child process, and compares its captured standard output with an exact
 * expected string.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace checkver.Tests
{
    /// <summary>
    /// Runs the built program as its users do, "dotnet checkver.dll ARGS", with a sites.txt beside
    /// it, against an HttpListener on 127.0.0.1. The tests share that sites.txt, so they stay in
    /// this one class, which xunit runs sequentially.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The test output directory, where checkver.dll is looked for, sites.txt is written, and
        /// the child process runs.
        /// </summary>
        private static readonly string dir = AppContext.BaseDirectory;
        private static readonly string sitesFile = Path.Combine(dir, "sites.txt");
        private readonly HttpListener listener = new HttpListener();
        private readonly string server;

        public ProgramTests()
        {
            // The trailing slash is needed because HttpListener prefixes must end with "/".
            server = "http://127.0.0.1:" + FreePort() + "/";
            listener.Prefixes.Add(server);
            listener.Start();
            // Only one request is awaited here; Serve registers the next wait itself.
            listener.BeginGetContext(Serve, null);
        }

        public void Dispose()
        {
            listener.Close();
        }

        /// <summary>
        /// /err/ answers 500, /repo/ serves three packages' metadata (bare has no versioning),
        /// anything else is 404.
        /// </summary>
        private void Serve(IAsyncResult result)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(result);
                // Waiting for the next request before answering this one keeps the listener
                // accepting. Once Close runs, EndGetContext throws, the catch returns, and the
                // callback chain ends.
                listener.BeginGetContext(Serve, null);
            }
            catch (Exception) { return; }
            string path = context.Request.Url.AbsolutePath, body = null;
            if (path == "/repo/org/example/widget/maven-metadata.xml")
                body = "<metadata><versioning><latest>2.1.0</latest><release>2.0.0</release>"
                    + "<lastUpdated>20261201120000</lastUpdated></versioning></metadata>";
            else if (path == "/repo/org/example/gadget/maven-metadata.xml")
                body = "<metadata><versioning><versions><version>1.0</version><version>1.1-beta2</version>"
                    + "<version>2.0-alpha1</version></versions></versioning></metadata>";
            else if (path == "/repo/org/example/bare/maven-metadata.xml")
                body = "<metadata></metadata>";
            // The /err/ check comes first, so /err/org/... answers 500 even though body stays
            // null, while /none/... gets 404.
            context.Response.StatusCode = path.StartsWith("/err/") ? 500 : body == null ? 404 : 200;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            }
            context.Response.Close();
        }

        private static int FreePort()
        {
            // Port 0 makes the OS pick an unused port, and LocalEndpoint reports it once started.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }

        private static string Run(params string[] args)
        {
            // Only standard output is redirected, so anything on standard error stays out of the
            // compared text.
            var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.Combine(dir, "checkver.dll"));
            foreach (var arg in args)
                start.ArgumentList.Add(arg);
            using (var process = Process.Start(start))
            {
                // Reading to the end before WaitForExit stops the child from blocking on a full
                // output pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // Line endings are normalized so the expected strings can use "\n" on every
                // platform.
                return output.Replace("\r\n", "\n");
            }
        }

        [Fact]
        public void NoArgumentsPrintsUsage()
        {
            Assert.Equal("checkver <option> <parameters>\n", Run());
        }

        [Fact]
        public void LooksUpEachPackageOnEverySite()
        {
            // Nothing listens on this just-freed port, so connections to it fail.
            string unreachable = "http://127.0.0.1:" + FreePort() + "/";
            string sites = server + "err/\n" + server + "none/\n" + unreachable + "\n" + server + "repo/\n";
            File.WriteAllText(sitesFile, sites);

            string output = Run("org.example:widget", "nocolon", "org.example:gadget", "org.example:bare", "org.example:missing");

            string widget = "org/example/widget/maven-metadata.xml";
            string gadget = "org/example/gadget/maven-metadata.xml";
            string bare = "org/example/bare/maven-metadata.xml";
            string missing = "org/example/missing/maven-metadata.xml";
            // The expected text shows that a 500 is printed with its status name, 404s and failed
            // connections print nothing, and a 200 ends the search for that package. "nocolon"
            // prints nothing. For gadget, Release is the first listed version and Latest the last.
            // Bare and missing both end up in the missing list.
            Assert.Equal(
                server + "err/" + widget + " -> InternalServerError\n" + server + "repo/" + widget + "\n"
                + "Release = 2.0.0\nLatest = 2.1.0\nLast update = 20261201120000\n\n"
                + server + "err/" + gadget + " -> InternalServerError\n" + server + "repo/" + gadget + "\n"
                + "Release = 1.0\nLatest = 2.0-alpha1\nLast update = \n\n"
                + server + "err/" + bare + " -> InternalServerError\n" + server + "repo/" + bare + "\n"
                + "Release = \nLatest = \nLast update = \n\n"
                + server + "err/" + missing + " -> InternalServerError\n"
                + "Release = \nLatest = \nLast update = \n\n"
                + "Missing URLs for those packages:\n" + bare + "\n" + missing + "\n\n",
                output);
            // The program must leave an existing sites file unchanged.
            Assert.Equal(sites, File.ReadAllText(sitesFile));
        }

        [Fact]
        public void MissingSitesFileIsCreatedEmpty()
        {
            // File.Delete does not throw when the file is already gone, so this works whichever
            // test ran first.
            File.Delete(sitesFile);

            string output = Run("org.example:widget");

            // With an empty sites file, no site is tried, so the package prints empty fields and
            // is listed as missing.
            Assert.Equal("", File.ReadAllText(sitesFile));
            Assert.Equal("Release = \nLatest = \nLast update = \n\n"
                + "Missing URLs for those packages:\norg/example/widget/maven-metadata.xml\n\n", output);
        }
    }
}
