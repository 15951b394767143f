// Stand-in for mihomo.exe, the relay that SteamWebProxy runs (no registry here serves it). It reads the
// config that Relay writes, listens on 127.0.0.1:mixed-port and takes HTTP CONNECT, which it forwards
// through the upstream proxy with HTTP CONNECT or SOCKS5.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

static class Mihomo
{
    static string type, server; static int port;
    static int Main(string[] args)
    {
        string config = File.ReadAllText(args[Array.IndexOf(args, "-f") + 1]);
        var upstream = Regex.Match(config, @"type: (\w+).*server: ([^,}]+), port: (\d+)");
        type = upstream.Groups[1].Value; server = upstream.Groups[2].Value; port = int.Parse(upstream.Groups[3].Value);
        var listener = new TcpListener(IPAddress.Loopback, int.Parse(Regex.Match(config, @"mixed-port: (\d+)").Groups[1].Value));
        listener.Start();
        while (true) { var client = listener.AcceptTcpClient(); Task.Run(() => Serve(client)); }
    }
    static string Head(Stream stream)
    {
        var head = new StringBuilder();
        while (!head.ToString().EndsWith("\r\n\r\n")) { int b = stream.ReadByte(); if (b < 0) throw new IOException("closed"); head.Append((char)b); }
        return head.ToString();
    }
    static void Read(Stream stream, byte[] buffer, int count) { for (int at = 0; at < count;) { int n = stream.Read(buffer, at, count - at); if (n <= 0) throw new IOException("closed"); at += n; } }
    static void Serve(TcpClient client)
    {
        using (client) using (var outbound = new TcpClient())
        {
            var inner = client.GetStream();
            try
            {
                // The stub handles only CONNECT and never reads the udp flag, whereas mihomo's
                // mixed port also serves plain HTTP proxy requests and SOCKS clients and can relay
                // UDP through a socks5 upstream.
                var request = Regex.Match(Head(inner), @"^CONNECT ([^ :]+):(\d+) ");
                if (!request.Success) throw new IOException("only CONNECT");
                string host = request.Groups[1].Value; int target = int.Parse(request.Groups[2].Value);
                outbound.Connect(server, port); var outer = outbound.GetStream();
                if (type == "http")
                {
                    byte[] connect = Encoding.ASCII.GetBytes("CONNECT " + host + ":" + target + " HTTP/1.1\r\nHost: " + host + ":" + target + "\r\n\r\n");
                    outer.Write(connect, 0, connect.Length);
                    if (!Regex.IsMatch(Head(outer), @"^HTTP/1\.\d 200")) throw new IOException("upstream refused");
                }
                else
                {
                    var reply = new byte[262]; byte[] name = Encoding.ASCII.GetBytes(host);
                    outer.Write(new byte[] { 5, 1, 0 }, 0, 3); Read(outer, reply, 2);
                    if (reply[1] != 0) throw new IOException("upstream refused");
                    var connect = new MemoryStream(); connect.Write(new byte[] { 5, 1, 0, 3, (byte)name.Length }, 0, 5); connect.Write(name, 0, name.Length);
                    connect.WriteByte((byte)(target >> 8)); connect.WriteByte((byte)target);
                    outer.Write(connect.ToArray(), 0, (int)connect.Length); Read(outer, reply, 4);
                    if (reply[1] != 0) throw new IOException("upstream refused");
                    // The bound address that follows: 4 bytes for IPv4, 16 for IPv6, or a length-prefixed name; then the port.
                    byte kind = reply[3]; Read(outer, reply, kind == 1 ? 4 : kind == 4 ? 16 : 1);
                    if (kind == 3) Read(outer, reply, reply[0]); Read(outer, reply, 2);
                }
                byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n"); inner.Write(ok, 0, ok.Length);
                Task.WaitAny(inner.CopyToAsync(outer), outer.CopyToAsync(inner));
            }
            catch (Exception)
            {
                byte[] bad = Encoding.ASCII.GetBytes("HTTP/1.1 502 Bad Gateway\r\nContent-Length: 0\r\n\r\n");
                try { inner.Write(bad, 0, bad.Length); } catch (IOException) { }
            }
        }
    }
}
