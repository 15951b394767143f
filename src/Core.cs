using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace SteamWebProxy
{
    /// <summary>The user's local proxy: which protocol it speaks and the port for each.</summary>
    public sealed class Settings
    {
        // 7890 and 7891 are the HTTP and SOCKS ports that the common local proxy clients open by default.
        public string Protocol = "HTTP"; public int HttpPort = 7890, SocksPort = 7891;
        [ScriptIgnore] public int SelectedPort { get { return Protocol == "HTTP" ? HttpPort : SocksPort; } }
    }
    public static class Core
    {
        public static string DataRoot { get { string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SteamWebProxy"); Directory.CreateDirectory(root); return root; } }
        public static Settings LoadSettings()
        {
            string file = Path.Combine(DataRoot, "settings.json");
            return File.Exists(file) ? new JavaScriptSerializer().Deserialize<Settings>(File.ReadAllText(file)) : new Settings();
        }
        public static void WriteJson(string path, object value) { File.WriteAllText(path, new JavaScriptSerializer().Serialize(value), new UTF8Encoding(false)); }
        public static void Log(string message) { File.AppendAllText(Path.Combine(DataRoot, "log.txt"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + message + Environment.NewLine); }
        public static string Hash(string file)
        {
            using (var sha = SHA256.Create()) using (var stream = File.OpenRead(file)) return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
        }
        public static int Probe(int port, string url)
        {
            var request = (HttpWebRequest)WebRequest.Create(url);
            request.Proxy = new WebProxy("127.0.0.1", port); request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000;
            // Any answer counts, error statuses included: the probe asks whether the site is reachable, not whether the page is fine.
            try { using (var response = (HttpWebResponse)request.GetResponse()) return (int)response.StatusCode; }
            catch (WebException ex) when (ex.Response is HttpWebResponse) { using (var response = (HttpWebResponse)ex.Response) return (int)response.StatusCode; }
        }
    }
    /// <summary>Runs mihomo.exe as a loopback relay whose only rule sends everything to the user's local proxy.</summary>
    public sealed class Relay : IDisposable
    {
        Process process; string home; bool temporary;
        public int Port { get; private set; }
        public void Start(Settings settings, bool temporary)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "mihomo.exe");
            if (!File.Exists(exe)) throw new Exception("未找到 mihomo.exe，请重新安装本程序。");
            this.temporary = temporary;
            home = temporary ? Path.Combine(Path.GetTempPath(), "SteamWebProxy-" + Guid.NewGuid().ToString("N")) : Path.Combine(Core.DataRoot, "mihomo");
            Directory.CreateDirectory(home);
            // Port 0 lets the system pick a free loopback port; it is released just before mihomo takes it.
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); Port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
            string config = Path.Combine(home, "config.yaml");
            File.WriteAllText(config, "mixed-port: " + Port + "\nbind-address: 127.0.0.1\nallow-lan: false\nmode: rule\nproxies:\n  - {name: upstream, type: " + (settings.Protocol == "HTTP" ? "http" : "socks5, udp: true")
                + ", server: 127.0.0.1, port: " + settings.SelectedPort + "}\nrules:\n  - MATCH,upstream\n");
            process = Process.Start(new ProcessStartInfo(exe, "-d \"" + home + "\" -f \"" + config + "\"") { UseShellExecute = false, CreateNoWindow = true });
            // 100 × 100 ms: the relay gets about 10 seconds to open its port.
            for (int i = 0; i < 100; i++)
            {
                if (process.HasExited) throw new Exception("mihomo 启动失败（退出代码 " + process.ExitCode + "）。");
                try { using (new TcpClient("127.0.0.1", Port)) return; } catch (SocketException) { Thread.Sleep(100); }
            }
            throw new Exception("mihomo 未能在 10 秒内开始监听。");
        }
        public void Dispose()
        {
            if (process != null) { if (!process.HasExited) { process.Kill(); process.WaitForExit(); } process.Dispose(); process = null; }
            if (temporary && Directory.Exists(home)) Directory.Delete(home, true);
        }
    }
    /// <summary>The elevated half: points the ProxiFyre service at the relay for Steam's web helper.</summary>
    public static class Admin
    {
        static string ProxiFyre()
        {
            using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ProxiFyreService"))
            {
                // ImagePath holds the quoted exe path followed by the service's switches.
                string image = key == null ? null : key.GetValue("ImagePath") as string;
                if (string.IsNullOrEmpty(image)) return null;
                var parts = image.Split('"'); return parts.Length > 2 ? parts[1] : image;
            }
        }
        static int Run(string exe, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true })) { process.WaitForExit(); return process.ExitCode; }
        }
        public static void Apply(string host, int port, int udp)
        {
            string exe = ProxiFyre();
            if (exe == null)
            {
                string setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ProxiFyreSetup.exe");
                // The installer runs with administrator rights, so only the pinned build may start.
                if (!File.Exists(setup) || Core.Hash(setup) != DependencyHashes.Get("ProxiFyreSetup.exe")) throw new Exception("ProxiFyre 安装程序缺失或校验失败，未安装。");
                Run(setup, "");
                exe = ProxiFyre();
                if (exe == null) throw new Exception("ProxiFyre 未安装成功。");
            }
            Core.WriteJson(Path.Combine(Path.GetDirectoryName(exe), "app-config.json"), new {
                logLevel = "Error", proxies = new[] { new { appNames = new[] { "steamwebhelper" }, socks5ProxyEndpoint = host + ":" + port, supportedProtocols = udp != 0 ? new[] { "TCP", "UDP" } : new[] { "TCP" } } }
            });
            // The service reads its config only when it starts, so it is restarted even when already running.
            Run(exe, "stop");
            if (Run(exe, "start") != 0) throw new Exception("ProxiFyre 服务启动失败。");
        }
        public static void Disable() { string exe = ProxiFyre(); if (exe != null) Run(exe, "stop"); }
    }
}
