using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using Xunit;

namespace BDOService.Tests
{
    /// <summary>
    /// Starts the waste register stand-in on a free loopback port, points BDOService.ini at it and
    /// at a fresh monitored folder, and loads BDOService.exe as the entry assembly of its own
    /// AppDomain, as the service host does, so that its log and token cache lie beside the exe.
    /// </summary>
    public class BdoFixture : IDisposable
    {
        public string Folder { get; } = Path.Combine(Path.GetTempPath(), "bdo-tests-" + Guid.NewGuid().ToString("N"));
        public string ExeDir { get; } = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/');
        public Runner Service { get; }
        public string Url { get; }
        /// <summary>The stand-in's console log, which names each request it serves in order.</summary>
        public string Log { get { lock (log) return log.ToString(); } }
        private readonly System.Text.StringBuilder log = new System.Text.StringBuilder();
        private readonly Process server;

        public BdoFixture()
        {
            Directory.CreateDirectory(Folder);
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            string url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
            listener.Stop();
            var root = ExeDir;
            while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root);
            Url = url;
            server = new Process { StartInfo = new ProcessStartInfo("dotnet", $"{root}/stubs/BdoApi/bin/Debug/net10.0/BdoApi.dll --urls {url}") { UseShellExecute = false, RedirectStandardOutput = true } };
            server.OutputDataReceived += (s, e) => { lock (log) log.AppendLine(e.Data); };
            server.Start();
            server.BeginOutputReadLine();
            for (int i = 0; i < 300 && !Log.Contains("Application started"); i++) Thread.Sleep(100);
            File.WriteAllText(Path.Combine(ExeDir, "BDOService.ini"), $"[InstallSettings]\nBDOPath={Folder}\n\n[BDOApi]\nurl={url}\ntestUrl=\ntest=false\n");
            foreach (var cache in Directory.GetFiles(ExeDir, "*.actoken")) File.Delete(cache);

            var domain = AppDomain.CreateDomain("BDOService", null, new AppDomainSetup { ApplicationBase = ExeDir });
            domain.ExecuteAssembly(Path.Combine(ExeDir, "BDOService.exe"));
            Service = (Runner)domain.CreateInstanceAndUnwrap(typeof(Runner).Assembly.FullName, typeof(Runner).FullName);
        }

        public void Dispose()
        {
            server.Kill();
        }
    }

    /// <summary>
    /// Runs the service's own code inside the service's AppDomain, in the Polish culture of the
    /// machines that it serves, whose decimal separator is the comma.
    /// </summary>
    public class Runner : MarshalByRefObject
    {
        public Runner()
        {
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("pl-PL");
        }

        public void ProcessFile(string path)
        {
            Thread.CurrentThread.CurrentCulture = CultureInfo.DefaultThreadCurrentCulture;
            new FileProcessor().processFile(path);
        }

        public void ProcessFileJson(string path, string culture = "pl-PL")
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(culture);
            new FileProcessor().processFileJson(path);
        }

        public void Call(string method)
        {
            typeof(BdoWinService).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(new BdoWinService(), method == "OnStart" ? new object[] { new string[0] } : null);
        }
    }

    [CollectionDefinition("bdo")]
    public class BdoCollection : ICollectionFixture<BdoFixture> { }
}
