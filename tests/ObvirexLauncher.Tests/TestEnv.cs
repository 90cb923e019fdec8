/*
 * Provides test helpers: scratch folders with environment redirection, per-test app settings
 * through a separate AppDomain, in-memory zip building, SHA-256 hex hashing and a small HTTP
 * server. NewRoot must run first in a test, since Root, and with it WithSettings, reads the folder
 * it records. TestServer answers on ManifestUrl's host and port from its Files map, records each
 * requested name, and can fail a set number of requests.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Xunit;

// The launcher's state is process-wide (settings, HttpClientEx's cancel): one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace melritec.Tests
{
    internal static class TestEnv
    {
        public static string Root { get { return Environment.GetEnvironmentVariable("OBVIREX_TEST_ROOT"); } }

        /// <summary>A new scratch folder that the InstallDir setting and settings.json (ApplicationData) point into.</summary>
        public static string NewRoot()
        {
            // The N format gives 32 hex digits without dashes, so each call gets a new folder
            // under the temp path.
            string root = Path.Combine(Path.GetTempPath(), "obvirex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(root);
            Environment.SetEnvironmentVariable("OBVIREX_TEST_ROOT", root);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(root, "config"));
            return root;
        }

        /// <summary>Runs body in an AppDomain whose app config is this one with the given key/value settings,
        /// so that Config.Load reads them there. The body can't capture locals: pass data through files.</summary>
        public static void WithSettings(CrossAppDomainDelegate body, params string[] keyValues)
        {
            var doc = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile);
            var settings = doc.Root.Element("appSettings");
            // keyValues is read as key, value pairs. Each key's existing add elements are removed
            // before the new one is appended, so ("WhatsNew.Limit", "10") leaves one entry with
            // value 10. An odd count throws IndexOutOfRangeException on the missing value.
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                settings.Elements("add").Where(a => (string)a.Attribute("key") == keyValues[i]).Remove();
                settings.Add(new XElement("add", new XAttribute("key", keyValues[i]), new XAttribute("value", keyValues[i + 1])));
            }
            // The file is written under Root, so NewRoot must have run; with Root null,
            // Path.Combine throws ArgumentNullException.
            string file = Path.Combine(Root, "settings.config");
            doc.Save(file);
            var domain = AppDomain.CreateDomain("settings", null,
                new AppDomainSetup { ApplicationBase = AppDomain.CurrentDomain.BaseDirectory, ConfigurationFile = file });
            try { domain.DoCallBack(body); }
            finally { AppDomain.Unload(domain); }
        }

        public static byte[] Zip(params string[] namesAndTexts)
        {
            var ms = new MemoryStream();
            // The archive writes its central directory when disposed, so ToArray comes after the
            // using block; ToArray still works on the MemoryStream that the archive closed.
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create))
                for (int i = 0; i < namesAndTexts.Length; i += 2)
                    using (var w = new StreamWriter(zip.CreateEntry(namesAndTexts[i]).Open()))
                        w.Write(namesAndTexts[i + 1]);
            return ms.ToArray();
        }

        public static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return string.Concat(sha.ComputeHash(data).Select(b => b.ToString("x2")));
        }
    }

    /// <summary>HTTP server on 127.0.0.1 at the host and port of the test config's ManifestUrl.</summary>
    internal sealed class TestServer : IDisposable
    {
        /// <summary>
        /// Keeps only the scheme, host and port of ManifestUrl, with path /, so file names resolve
        /// against it.
        /// </summary>
        public static readonly string BaseUrl = new Uri(new Uri(ConfigurationManager.AppSettings["ManifestUrl"]), "/").ToString();
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        public readonly List<string> Requests = new List<string>();
        /// <summary>Answers this many requests with 500 before serving again.</summary>
        public int FailuresLeft;
        private readonly HttpListener _listener = new HttpListener();

        public TestServer()
        {
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Add(string name, string text) { Files[name] = Encoding.UTF8.GetBytes(text); }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext c;
                // GetContext throws once Dispose closes the listener, which ends this thread.
                try { c = _listener.GetContext(); }
                catch { return; }
                string name = c.Request.Url.AbsolutePath.TrimStart('/');
                byte[] body;
                lock (Requests) Requests.Add(name);
                // Failures are counted down before the Files lookup, so with FailuresLeft = 1 the
                // first request gets 500 and the second gets the file; names missing from Files
                // get 404.
                if (FailuresLeft > 0) { FailuresLeft--; c.Response.StatusCode = 500; }
                else if (Files.TryGetValue(name, out body)) c.Response.OutputStream.Write(body, 0, body.Length);
                else c.Response.StatusCode = 404;
                c.Response.Close();
            }
        }

        public void Dispose() { _listener.Close(); }
    }
}
