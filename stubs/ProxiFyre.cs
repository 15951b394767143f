// Stand-in for ProxiFyre.exe, the driver-level SOCKS5 proxifier that runs as the service ProxiFyreService
// (not rebuilt). install registers the service with this exe as its ImagePath; start records in
// status.txt beside it that it runs with the app-config.json beside it; stop records that it stopped.
using System;
using System.IO;
using Microsoft.Win32;

static class ProxiFyre
{
    static int Main(string[] args)
    {
        string exe = typeof(ProxiFyre).Assembly.Location, folder = Path.GetDirectoryName(exe), status = Path.Combine(folder, "status.txt");
        switch (args.Length == 1 ? args[0] : "")
        {
            case "install": using (var key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Services\ProxiFyreService")) key.SetValue("ImagePath", "\"" + exe + "\" run"); break;
            case "start": File.WriteAllText(status, "running " + File.ReadAllText(Path.Combine(folder, "app-config.json"))); break;
            case "stop": File.WriteAllText(status, "stopped"); break;
            default: Console.Error.WriteLine("usage: ProxiFyre.exe install|start|stop"); return 1;
        }
        Console.WriteLine(File.Exists(status) ? File.ReadAllText(status) : "installed");
        return 0;
    }
}
