/*
 * Tests of the relay, the settings file, the elevated --apply and --stop switches and the tray
 * window, most of them run against the built SteamWebProxy.exe. They need openssl, tinyproxy and
 * microsocks on the path, along with a ProxiFyre.exe under a ProxiFyre folder beside the tests
 * that records what it was told in status.txt. They write the same HKLM service key and files,
 * which is one reason parallel runs are turned off.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace SteamWebProxy.Tests
{
    public class JobTests : Isolated
    {
        /// <summary>
        /// "install" on this exe sets the service's ImagePath to it, so Apply writes
        /// app-config.json into this folder.
        /// </summary>
        static readonly string ProxiFyre = Path.Combine(Here, "ProxiFyre", "ProxiFyre.exe");

        /// <summary>
        /// For each protocol a request crosses the relay and a real upstream proxy, tinyproxy for
        /// HTTP or microsocks for SOCKS, to a local HTTPS site. A 200 from the site shows the TLS
        /// tunnel got through both hops.
        /// </summary>
        [Theory, InlineData("HTTP"), InlineData("SOCKS")]
        public void RelayReachesTlsSiteThroughUpstreamProxy(string protocol)
        {
            string folder = NewFolder(), conf = Path.Combine(folder, "tinyproxy.conf");
            int site = FreePort(), upstream = FreePort();
            // A self-signed certificate for one day whose CN, localhost, matches the host in the
            // probed URL.
            Assert.Equal(0, Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 1 -subj /CN=localhost -keyout " + folder + "/key.pem -out " + folder + "/cert.pem"));
            File.WriteAllText(conf, "Port " + upstream + "\nListen 127.0.0.1\nAllow 127.0.0.1\n");
            var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate(folder + "/cert.pem");
            // Only the test's own certificate is trusted, and only inside this test process.
            ServicePointManager.ServerCertificateValidationCallback = (s, cert, chain, errors) => cert.GetCertHashString() == certificate.GetCertHashString();
            using (var server = Start("openssl", "s_server -quiet -www -accept " + site + " -cert " + folder + "/cert.pem -key " + folder + "/key.pem", site))
            using (var proxy = protocol == "HTTP" ? Start("tinyproxy", "-d -c " + conf, upstream) : Start("microsocks", "-i 127.0.0.1 -p " + upstream, upstream))
            using (var relay = new Relay())
                try
                {
                    // Both ports are set to the upstream port so SelectedPort is right for either
                    // protocol; temporary true makes Dispose delete the relay's config folder.
                    relay.Start(new Settings { Protocol = protocol, HttpPort = upstream, SocksPort = upstream }, true);
                    Assert.Equal(200, Core.Probe(relay.Port, "https://localhost:" + site + "/"));
                }
                finally { server.Kill(); proxy.Kill(); ServicePointManager.ServerCertificateValidationCallback = null; }
        }

        /// <summary>
        /// The first run fails because nothing listens on the free port it is given. The second
        /// copies the program into a folder without mihomo.exe, and the test expects the error
        /// written to name that file.
        /// </summary>
        [Fact]
        public void VerifyWritesFailureWhenRelayOrUpstreamIsMissing()
        {
            string output = Path.GetTempFileName(), alone = NewFolder();
            Assert.Equal(1, Run(Program, "--verify " + output + " HTTP " + FreePort()));
            Assert.Contains("\"ok\":false", File.ReadAllText(output));
            File.Copy(Program, Path.Combine(alone, "SteamWebProxy.exe"));
            Assert.Equal(1, Run(Path.Combine(alone, "SteamWebProxy.exe"), "--verify " + output + " SOCKS 1"));
            Assert.Contains("mihomo.exe", File.ReadAllText(output));
        }

        [Fact]
        public void LoadSettingsGivesDefaultsThenTheSavedFile()
        {
            // With the file gone, the defaults come back and SelectedPort follows Protocol to
            // 7890.
            File.Delete(Path.Combine(Core.DataRoot, "settings.json"));
            var settings = Core.LoadSettings();
            Assert.Equal(new object[] { "HTTP", 7890, 7891, 7890 }, new object[] { settings.Protocol, settings.HttpPort, settings.SocksPort, settings.SelectedPort });
            // HttpPort keeps its default of 7890 in the saved file; SelectedPort is not stored,
            // and on reading it follows Protocol to SocksPort, which gives 1080.
            Core.WriteJson(Path.Combine(Core.DataRoot, "settings.json"), new Settings { Protocol = "SOCKS", SocksPort = 1080 });
            Assert.Equal(1080, Core.LoadSettings().SelectedPort);
        }

        [Fact]
        public void ApplyPointsProxiFyreAtTheRelayAndStopStopsIt()
        {
            Assert.Equal(0, Run(ProxiFyre, "install"));
            string config = Path.Combine(Here, "ProxiFyre", "app-config.json"), status = Path.Combine(Here, "ProxiFyre", "status.txt");
            // Without a third argument the config must list only TCP, with keys in the order of
            // the anonymous type Apply writes.
            Assert.Equal(0, Run(Program, "--apply 127.0.0.1 7897"));
            Assert.Equal("{\"logLevel\":\"Error\",\"proxies\":[{\"appNames\":[\"steamwebhelper\"],\"socks5ProxyEndpoint\":\"127.0.0.1:7897\",\"supportedProtocols\":[\"TCP\"]}]}", File.ReadAllText(config));
            Assert.Equal(0, Run(Program, "--apply 127.0.0.1 7897 1"));
            // The status file holds the config that was read at start, so this shows the restart
            // picked up the UDP setting.
            Assert.Contains("[\"TCP\",\"UDP\"]", File.ReadAllText(status));
            Assert.StartsWith("running", File.ReadAllText(status));
            Assert.Equal(0, Run(Program, "--stop"));
            Assert.Equal("stopped", File.ReadAllText(status));
        }

        [Fact]
        public void ApplyRefusesAnUnpinnedProxiFyreSetup()
        {
            // With the service key gone, Apply takes the install path, and the copied
            // ProxiFyre.exe does not carry the pinned hash, so Apply must throw before any service
            // key appears.
            Registry.LocalMachine.DeleteSubKeyTree(@"SYSTEM\CurrentControlSet\Services\ProxiFyreService", false);
            string setup = Path.Combine(Here, "ProxiFyreSetup.exe");
            File.Copy(ProxiFyre, setup, true);
            try { Assert.Contains("校验失败", Assert.Throws<Exception>(() => Admin.Apply("127.0.0.1", 7897, 0)).Message); }
            finally { File.Delete(setup); }
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\ProxiFyreService"));
        }

        [Fact]
        public void TrayEnablesOnActivateAndDisables()
        {
            Assert.Equal(0, Run(ProxiFyre, "install"));
            Core.WriteJson(Path.Combine(Core.DataRoot, "settings.json"), new Settings { Protocol = "SOCKS", SocksPort = 1080 });
            string status = Path.Combine(Here, "ProxiFyre", "status.txt"); Exception failure = null;
            // The form runs on its own STA thread, as Windows Forms needs. Failures there are kept
            // and asserted after Join, because xUnit sees only exceptions on the test's own
            // thread.
            var thread = new Thread(() =>
            {
                try
                {
                    using (var form = new MainForm(true))
                    {
                        // Show raises Load, which enables the proxy at once because the form was
                        // built with activate true.
                        form.Show();
                        // SOCKS settings must give a UDP entry; the captured port is the relay's,
                        // so the connection below shows the relay is listening.
                        var applied = Regex.Match(File.ReadAllText(status), "^running .*\"127.0.0.1:(\\d+)\".*\"UDP\"");
                        Assert.True(applied.Success);
                        using (new TcpClient("127.0.0.1", int.Parse(applied.Groups[1].Value))) { }
                        // The button is found by its enabled-state text; the refused connection
                        // afterwards shows Disable also ended the relay.
                        foreach (Control control in form.Controls) if (control.Text == "停用代理") ((Button)control).PerformClick();
                        Assert.Equal("stopped", File.ReadAllText(status));
                        Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", int.Parse(applied.Groups[1].Value)));
                    }
                }
                catch (Exception ex) { failure = ex; }
            });
            thread.SetApartmentState(ApartmentState.STA); thread.Start(); thread.Join();
            Assert.Null(failure);
        }
    }
}
