/*
 * Reports the versions of Maven packages by fetching each package's maven-metadata.xml from a list
 * of repository base URLs. Main loads the site list from sites.txt next to the executable and
 * turns each "group:artifact" argument into a metadata path. CheckVersions then requests every
 * path from every site, reads latest, release and lastUpdated from the versioning element, and
 * prints them once per package. Packages that no site served are listed at the end. Finally the
 * site list is written back to the same file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;

namespace checkver
{
    class Program
    {
        /// <summary>
        /// Read by LoadResources and rewritten by SaveResources; each line is used as a URL prefix.
        /// </summary>
        private static readonly string sitesFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sites.txt");
        private static readonly List<string> sites = new List<string>();
        /// <summary>
        /// Maps each metadata path to whether some site returned it; CheckVersions replaces this
        /// with its updated copy.
        /// </summary>
        private static Dictionary<string, bool> packages = new Dictionary<string, bool>();
        private const string HELP = "checkver <option> <parameters>";

        static void Main(string[] args)
        {
            // With no arguments only the usage line is printed and sites.txt is neither read nor
            // rewritten.
            if (args.Length == 0)
            {
                Console.WriteLine(HELP);
            }
            else
            {
                LoadResources(args);

                CheckVersions();

                SaveResources();
            }
        }

        /// <summary>
        /// Loads the sites from the file and the packages from the input parameters.
        /// </summary>
        /// <param name="args">input parameters</param>
        static void LoadResources(string[] args)
        {
            // OpenOrCreate lets a first run start with an empty site list instead of failing on a
            // missing file.
            using (var fs = File.Open(sitesFilePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read))
            {
                using (var sr = new StreamReader(fs))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        sites.Add(line);
                    }
                }
            }

            foreach (string arg in args)
            {
                try
                {
                    // An argument with no colon makes parts[1] throw, and a repeated package makes
                    // Add throw; both are dropped by the empty catch.
                    string[] parts = arg.Split(':');
                    // For example "org.example:lib" becomes "org/example/lib/maven-metadata.xml".
                    // Sites are prefixed with no separator, so a site line has to end with "/".
                    string metadataPath = parts[0].Replace('.', '/') + '/' + parts[1] + "/maven-metadata.xml";
                    packages.Add(metadataPath, false);
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// Saves the sites to the file.
        /// </summary>
        static void SaveResources()
        {
            // FileMode.Create truncates the file, so it ends up holding exactly the lines loaded
            // earlier, one per line.
            using (var fs = File.Open(sitesFilePath, FileMode.Create, FileAccess.Write, FileShare.Write))
            {
                using (var sw = new StreamWriter(fs))
                {
                    foreach (var site in sites)
                    {
                        sw.WriteLine(site);
                    }
                }
            }
        }

        /// <summary>
        /// Checks the sites saved. If one them gives the maven-metadata.xml, displays his informations (release, latest and lastupdate).
        /// </summary>
        static void CheckVersions()
        {
            // Found flags are set on this copy because assigning into packages while the foreach
            // below enumerates it would throw.
            Dictionary<string, bool> packs = new Dictionary<string, bool>(packages);

            foreach (var package in packages)
            {
                // These are reset per package but not per site, so a later site that answers OK
                // overwrites values from an earlier one.
                string latest = null, release = null, lastUpdate = null;

                foreach (var site in sites)
                {
                    try
                    {
                        // This request only checks the status; the body is fetched again below
                        // with WebClient.
                        WebRequest req = HttpWebRequest.Create(site + package.Key);
                        using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
                        {
                            if (resp.StatusCode == HttpStatusCode.OK)
                            {
                                Console.WriteLine(site + package.Key);

                                XmlDocument xml = new XmlDocument();
                                // With no resolver, loading does not fetch external DTDs or
                                // entities that the document references.
                                xml.XmlResolver = null;
                                using (WebClient wc = new WebClient())
                                {
                                    using (Stream stream = wc.OpenRead(site + package.Key))
                                        xml.Load(stream);
                                }

                                XmlNodeList nodeList = xml.ChildNodes;
                                // Only direct children are searched, so metadata must be a
                                // top-level element and versioning a direct child of it.
                                nodeList = FindNodeByName(nodeList, "metadata").ChildNodes;
                                nodeList = FindNodeByName(nodeList, "versioning").ChildNodes;

                                foreach (XmlNode node in nodeList)
                                {
                                    switch (node.Name)
                                    {
                                        case "latest": latest = node.ChildNodes[0].Value; break;
                                        case "release": release = node.ChildNodes[0].Value; break;
                                        case "lastUpdated": lastUpdate = node.ChildNodes[0].Value; break;
                                        case "versions":
                                            {
                                                // The last version node is taken as latest only when
                                                // no latest element came earlier in document order,
                                                // including from a previous site.
                                                int size = node.ChildNodes.Count - 1;
                                                if (latest == null) latest = node.ChildNodes[size].ChildNodes[0].Value;

                                                // Walks back from the last version and stops at the
                                                // first one whose text contains neither "alpha" nor
                                                // "beta", down to and including the first listed
                                                // version.
                                                while (size >= 0)
                                                {
                                                    if (!node.ChildNodes[size].ChildNodes[0].Value.Contains("alpha") && !node.ChildNodes[size].ChildNodes[0].Value.Contains("beta"))
                                                    {
                                                        // For versions "1.0" and "2.0-beta", size starts at
                                                        // 1; "2.0-beta" contains "beta", so size drops to 0
                                                        // and release becomes "1.0". This replaces any
                                                        // release element read before versions.
                                                        release = node.ChildNodes[size].ChildNodes[0].Value;
                                                        break;
                                                    }
                                                    size--;
                                                }
                                            }
                                            break;
                                    }
                                }
                                // Set only after the whole document has been parsed, so an
                                // exception during parsing leaves the flag unchanged.
                                packs[package.Key] = true;
                            }
                        }
                    }
                    catch (WebException ex)
                    {
                        // A failure with no HTTP response, such as a connection error, is skipped
                        // without output.
                        if (ex.Response == null)
                            continue;
                        var code = ((HttpWebResponse)ex.Response).StatusCode;
                        // The error response is closed here because it is not used after its
                        // status code is read.
                        ex.Response.Close();
                        switch (code)
                        {
                            // A 404 only means this site lacks the package, so it is silent; any
                            // other status is printed with the URL.
                            case HttpStatusCode.NotFound:
                                break;
                            default:
                                Console.WriteLine(site + package.Key + " -> " + code);
                                break;
                        }
                    }
                    catch (Exception ex)
                    {
                        // A NullReferenceException, such as when metadata or versioning is absent
                        // and FindNodeByName returns null, moves on to the next site without any
                        // output, and the package is not marked found by this site.
                        if (ex is NullReferenceException)
                            continue;
                        // Prints the exception and then each inner exception in turn, outermost
                        // first.
                        while (ex != null)
                        {
                            Console.WriteLine(ex.GetType() + " -> " + ex.Message);
                            ex = ex.InnerException;
                        }
                    }
                }

                // Printed even when no site answered, in which case the values are empty.
                Console.WriteLine("Release = " + release);
                Console.WriteLine("Latest = " + latest);
                Console.WriteLine("Last update = " + lastUpdate);
                Console.Write(Environment.NewLine);
            }

            packages = packs;
            bool missing = false;
            var missingPacks = "Missing URLs for those packages:" + Environment.NewLine;
            // Lists every package that no site returned with status OK and a metadata document
            // that parsed through versioning.
            foreach (var pack in packages)
            {
                if (!pack.Value)
                {
                    missingPacks += pack.Key + Environment.NewLine;
                    missing = true;
                }
            }
            if (missing)
                Console.WriteLine(missingPacks);
        }

        /// <summary>
        /// Returns the first node in the list with the exact given name, or null when none matches;
        /// callers dereference the result directly.
        /// </summary>
        static XmlNode FindNodeByName(XmlNodeList list, string nodeName)
        {
            foreach (XmlNode node in list)
                if (node.Name == nodeName)
                    return node;
            return null;
        }
    }
}
