/*
 * Dispatches on the first argument: --apply and --stop hand off to Admin, --verify starts a
 * temporary Relay, probes two Steam sites through its port and writes the results as JSON, and
 * anything else opens the single-instance UI. Any exception is logged, reported as JSON in verify
 * mode or as an error dialog otherwise, and makes the process return 1.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using System.Web.Script.Serialization;
using System.Diagnostics.Eventing.Reader;
using Microsoft.Win32;
using Task = System.Threading.Tasks.Task;

namespace SteamWebProxy
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false);
            try
            {
                if (args.Length > 0 && (args[0] == "--apply" || args[0] == "--stop"))
                {
                    // --apply takes two or three values after the flag, and the optional last one
                    // defaults to 0; a non-numeric value makes int.Parse throw into the catch.
                    if (args[0] == "--apply") { if (args.Length != 3 && args.Length != 4) throw new Exception("参数不完整。"); Admin.Apply(args[1], int.Parse(args[2]), args.Length == 4 ? int.Parse(args[3]) : 0); }
                    else Admin.Disable();
                    return 0;
                }
                if (args.Length > 0 && args[0] == "--verify")
                {
                    string outputPath = args[1]; Settings settings = Core.LoadSettings();
                    if (args.Length > 2) settings.Protocol = args[2];
                    // The port override goes to HttpPort only when the protocol is exactly "HTTP";
                    // any other protocol string sets SocksPort.
                    if (args.Length > 3) { if (settings.Protocol == "HTTP") settings.HttpPort = int.Parse(args[3]); else settings.SocksPort = int.Parse(args[3]); }
                    using (Relay relay = new Relay())
                    {
                        relay.Start(settings, true);
                        int storeStatus = Core.Probe(relay.Port, "https://store.steampowered.com/");
                        int communityStatus = Core.Probe(relay.Port, "https://steamcommunity.com/");
                        Core.WriteJson(Path.GetFullPath(outputPath), new {
                            ok = true, protocol = settings.Protocol, port = settings.SelectedPort,
                            storeStatus = storeStatus, communityStatus = communityStatus
                        });
                    }
                    return 0;
                }
                // The user SID makes the mutex name per account, so each user can run one UI;
                // Environment.UserName is the fallback when the SID lookup is unsupported.
                string sid; try { sid = WindowsIdentity.GetCurrent().User.Value; } catch (NotImplementedException) { sid = Environment.UserName; }
                bool created; using (Mutex mutex = new Mutex(true, @"Local\SteamWebProxy.UI." + sid, out created))
                {
                    if (!created) { System.Windows.Forms.MessageBox.Show("Steam 网页代理已经在运行，请从任务栏右下角打开。", "Steam 网页代理"); return 0; }
                    System.Windows.Forms.Application.Run(new MainForm(args.Length > 0 && args[0] == "--activate"));
                }
                return 0;
            }
            catch (Exception ex)
            {
                Core.Log(ex.ToString());
                // The failure JSON is written only when an output path was given; otherwise only
                // the log records it.
                if (args.Length > 0 && args[0] == "--verify") { if (args.Length > 1) Core.WriteJson(Path.GetFullPath(args[1]), new { ok = false, message = ex.Message }); }
                else System.Windows.Forms.MessageBox.Show(ex.Message, "Steam 网页代理", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return 1;
            }
        }
    }
}
