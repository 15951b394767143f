/*
 * Switches a local Steam install between online and offline start by rewriting one field of the
 * chosen account in config/loginusers.vdf, and fetches, checks and caches installer updates. The
 * Reader records character offsets while parsing, so ChangeMode can splice a single value or
 * insert one line and leave every other character unchanged. Launch requires Steam to be stopped,
 * writes through a temporary file and File.Replace with a backup, then starts steam.exe. Update
 * records are size-capped, validated against fixed rules, downloaded to a partial file and moved
 * into the cache only after Verify passes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Web.Script.Serialization;
using System.Linq.Expressions;
using System.ServiceProcess;

namespace SteamWebProxy
{
    public static class SteamOffline
    {
        /// <summary>
        /// Recursive-descent parser for quoted keys, quoted values and brace blocks; the single
        /// cursor at is shared by Space, Token and Read and only moves forward.
        /// </summary>
        sealed class Reader
        {
            readonly string text; int at;
            public Reader(string source) { text = source; }
            /// <summary>
            /// Skips whitespace, the U+FEFF character and // comments; a comment stops before its
            /// newline, which the next pass consumes as whitespace.
            /// </summary>
            void Space()
            {
                while (at < text.Length)
                {
                    if (char.IsWhiteSpace(text[at]) || text[at] == '\uFEFF') { at++; continue; }
                    if (at + 1 < text.Length && text[at] == '/' && text[at + 1] == '/') { while (at < text.Length && text[at] != '\n') at++; continue; }
                    break;
                }
            }
            /// <summary>
            /// start is the opening quote and length runs through the closing quote, so a splice at
            /// these offsets replaces the whole quoted token, quotes included.
            /// </summary>
            string Token(out int start, out int length)
            {
                Space(); start = at;
                if (at >= text.Length || text[at] != '"') throw new Exception("Steam 登录配置格式无法识别，未修改。");
                at++; var result = new StringBuilder(); bool closed = false;
                while (at < text.Length)
                {
                    char c = text[at++];
                    if (c == '"') { closed = true; break; }
                    // Only \\ and \" are unescaped; any other pair keeps its backslash, so a \n in
                    // the text stays as two characters.
                    if (c == '\\' && at < text.Length) { char n = text[at++]; if (n != '\\' && n != '"') result.Append('\\'); result.Append(n); continue; }
                    result.Append(c);
                }
                if (!closed) throw new Exception("Steam 登录配置不完整。");
                length = at - start; return result.ToString();
            }
            /// <summary>
            /// At top level it must end at the end of text; inside a block it must end at '}',
            /// whose index goes to close. For "a" { "b" "1" }, node a gets Children [b = 1] and
            /// Close = index of '}'.
            /// </summary>
            public List<Node> Read(bool nested, out int close)
            {
                var values = new List<Node>(); close = -1;
                while (true)
                {
                    Space();
                    if (at == text.Length) { if (nested) throw new Exception("Steam 配置括号不完整。"); return values; }
                    if (text[at] == '}') { if (!nested) throw new Exception("Steam 配置括号不匹配。"); close = at++; return values; }
                    var node = new Node { Key = Token(out _, out _) };
                    Space();
                    // A block node keeps Value null and Start/Length 0; only quoted values carry
                    // splice offsets.
                    if (at < text.Length && text[at] == '{') { at++; node.Children = Read(true, out node.Close); }
                    else node.Value = Token(out node.Start, out node.Length);
                    values.Add(node);
                }
            }
        }
        sealed class Node
        {
            public string Key, Value; public int Start, Length, Close; public List<Node> Children;
        }
        /// <summary>
        /// Case-insensitive lookup that returns null when absent and throws on duplicates, so an
        /// edit never targets an ambiguous field. Needs node.Children to be non-null.
        /// </summary>
        static Node Field(Node node, string key)
        {
            var matches = node.Children.Where(n => string.Equals(n.Key, key, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length > 1) throw new Exception("Steam 配置含重复字段，未修改。");
            return matches.SingleOrDefault();
        }
        static string Value(Node node, string key) { var field = Field(node, key); return field == null ? null : field.Value; }
        /// <summary>
        /// Returns the edited text; the node offsets are only valid against this same input string.
        /// </summary>
        public static string ChangeMode(string text, string autoLoginUser, bool offline)
        {
            var nodes = new Reader(text).Read(false, out _);
            var users = nodes.Where(n => string.Equals(n.Key, "users", StringComparison.OrdinalIgnoreCase)).ToArray();
            if (users.Length != 1 || users[0].Children == null) throw new Exception("未找到保存的 Steam 登录，请先在线登录并记住登录状态。");
            var accounts = users[0].Children.Where(n => n.Children != null).ToArray();
            // A single account marked MostRecent "1" wins; the registry AutoLoginUser is consulted
            // only when none is marked, and two marked accounts fail the count check below.
            var matches = accounts.Where(n => Value(n, "MostRecent") == "1").ToArray();
            if (matches.Length == 0 && !string.IsNullOrEmpty(autoLoginUser))
                matches = accounts.Where(n => string.Equals(Value(n, "AccountName"), autoLoginUser, StringComparison.OrdinalIgnoreCase)).ToArray();
            if (matches.Length != 1) throw new Exception("无法确定最近登录的账号，请先在 Steam 中选择账号并在线登录一次。");
            var account = matches[0];
            // A missing AllowAutoLogin passes, but RememberPassword must be exactly "1".
            if (offline && (Value(account, "RememberPassword") != "1" || Value(account, "AllowAutoLogin") == "0")) throw new Exception("该账号未保存自动登录，请先在 Steam 中记住登录状态。");
            var field = Field(account, "WantsOfflineMode");
            string value = offline ? "1" : "0";
            if (field != null)
            {
                if (field.Children != null) throw new Exception("离线配置格式异常。");
                // Replaces the quoted value in place, e.g. "WantsOfflineMode" "0" becomes
                // "WantsOfflineMode" "1" when switching offline.
                return text.Substring(0, field.Start) + "\"" + value + "\"" + text.Substring(field.Start + field.Length);
            }
            // New lines follow the file's existing line ending.
            string nl = text.Contains("\r\n") ? "\r\n" : "\n";
            // Inserted just before the account's closing brace; the trailing tab re-indents that
            // brace, and nothing earlier in the text moves.
            return text.Insert(account.Close, "\t\"WantsOfflineMode\"\t\t\"" + value + "\"" + nl + "\t");
        }
        public static string ValidateSteam(string exe)
        {
            if (string.IsNullOrWhiteSpace(exe) || !File.Exists(exe) || !string.Equals(Path.GetFileName(exe), "steam.exe", StringComparison.OrdinalIgnoreCase)) throw new Exception("请选择本机安装的 steam.exe。");
            return Path.GetFullPath(exe);
        }
        /// <summary>
        /// The Process objects are disposed at once; only their count is used.
        /// </summary>
        public static bool IsRunning() { var processes = Process.GetProcessesByName("steam"); foreach (var process in processes) process.Dispose(); return processes.Length != 0; }
        public static void Shutdown(string exe)
        {
            exe = ValidateSteam(exe);
            if (!IsRunning()) return;
            // Asks Steam to exit by itself, then polls 120 times at 500 ms, about 60 seconds,
            // without killing the process.
            using (var process = Process.Start(new ProcessStartInfo(exe, "-shutdown") { UseShellExecute = true })) { }
            for (int i = 0; i < 120; i++) { if (!IsRunning()) return; Thread.Sleep(500); }
            throw new Exception("Steam 尚未退出。请关闭游戏并正常退出 Steam 后重试；未强制结束进程。");
        }
        public static void Launch(string exe, bool offline)
        {
            exe = ValidateSteam(exe);
            if (IsRunning()) throw new Exception("请先正常退出 Steam，再切换启动模式。");
            string file = Path.Combine(Path.GetDirectoryName(exe), "config", "loginusers.vdf");
            if (!File.Exists(file)) throw new Exception("没有保存的登录，请先在线登录 Steam 一次。");
            string autoLoginUser = null;
            using (var key = Registry.CurrentUser.OpenSubKey("Software\\Valve\\Steam"))
                if (key != null) autoLoginUser = key.GetValue("AutoLoginUser") as string;
            var original = File.ReadAllBytes(file);
            // Checks for the UTF-8 byte order mark; the strict decoder throws on invalid bytes, so
            // no rewrite is built from a lossy decode.
            bool bom = original.Length >= 3 && original[0] == 239 && original[1] == 187 && original[2] == 191;
            var strict = new UTF8Encoding(false, true);
            string text = strict.GetString(original, bom ? 3 : 0, original.Length - (bom ? 3 : 0));
            string replacement = ChangeMode(text, autoLoginUser, offline);
            string backup = null, temporary = file + ".swproxy-" + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                if (replacement != text)
                {
                    // Keeps the file's original BOM presence.
                    File.WriteAllText(temporary, replacement, new UTF8Encoding(bom));
                    // Re-checks between read and replace that Steam has not started and the file
                    // still matches the bytes that were parsed.
                    if (IsRunning() || !File.ReadAllBytes(file).SequenceEqual(original)) throw new Exception("Steam 配置发生变化，已取消本次切换，请重试。");
                    backup = file + ".swproxy-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + "-" + Guid.NewGuid().ToString("N") + ".bak";
                    // Swaps the temporary file into place and keeps the previous content under a
                    // unique backup name; the temporary file is consumed.
                    File.Replace(temporary, file, backup);
                }
                try
                {
                    using (var process = Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true })) { }
                }
                catch
                {
                    // When Steam fails to start, the backup is restored, unless Steam is already
                    // running and may be using the file.
                    if (backup != null && !IsRunning()) File.Replace(backup, file, null);
                    throw;
                }
            }
            finally { if (File.Exists(temporary)) File.Delete(temporary); }
        }
    }
    public sealed class UpdateRelease
    {
        /// <summary>
        /// Lowercase names match the JSON keys that JavaScriptSerializer binds.
        /// </summary>
        public string product, version, setupUrl, sha256, notes;
        public long bytes;
        public Version Validate()
        {
            if (product != "SteamWebProxy" || version == null || !Regex.IsMatch(version, @"^\d{1,4}\.\d{1,4}\.\d{1,4}$")) throw new Exception("更新版本信息无效。");
            var parsed = new Version(version);
            // The round trip rejects forms such as "1.02.3", which parses to 1.2.3 and no longer
            // equals the input.
            if (parsed.ToString() != version) throw new Exception("更新版本格式无效。");
            string expected = "https://updates.example/downloads/desktop/steam-web-proxy/" + version + "/SteamWebProxy-Setup-" + version + ".exe";
            // Size must be 1 KiB to 128 MiB and the hash 64 lowercase hex digits.
            if (setupUrl != expected || bytes < 1024 || bytes > 128L * 1024 * 1024 || sha256 == null || !Regex.IsMatch(sha256, "^[a-f0-9]{64}$")) throw new Exception("更新地址或文件校验信息无效。");
            if (notes != null && notes.Length > 2000) throw new Exception("更新说明过长。");
            return parsed;
        }
    }
    public sealed class UpdatePreferences { public bool Automatic = true; }
    public static class Updates
    {
        public const string Feed = "https://updates.example/downloads/desktop/steam-web-proxy/update.json";
        public static bool Automatic()
        {
            // A missing file means enabled; any read or parse error, including a null result,
            // yields false.
            try { string file = Path.Combine(Core.DataRoot, "update-settings.json"); return !File.Exists(file) || new JavaScriptSerializer().Deserialize<UpdatePreferences>(File.ReadAllText(file)).Automatic; }
            catch { return false; }
        }
        public static void SaveAutomatic(bool enabled)
        {
            Core.WriteJson(Path.Combine(Core.DataRoot, "update-settings.json"), new UpdatePreferences { Automatic = enabled });
        }
        static HttpWebRequest Request(string url)
        {
            // Sets the process-wide protocol to TLS 1.2 only.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var request = (HttpWebRequest)WebRequest.Create(url);
            // No proxy and no automatic redirects.
            request.Proxy = null;
            request.AllowAutoRedirect = false;
            request.Timeout = 15000;
            request.ReadWriteTimeout = 15000;
            request.KeepAlive = false;
            request.UserAgent = "SteamWebProxy/1.3.0";
            request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
            return request;
        }
        public static UpdateRelease Check(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            // The ticks query makes each feed URL unique, alongside the no-cache policy.
            var request = Request(Feed + "?t=" + DateTime.UtcNow.Ticks);
            // Cancellation aborts the pending request.
            using (token.Register(request.Abort))
            using (var response = (HttpWebResponse)request.GetResponse())
            {
                if (response.StatusCode != HttpStatusCode.OK) throw new Exception("更新服务器返回异常状态。");
                using (var stream = response.GetResponseStream())
                using (var buffer = new MemoryStream())
                {
                    // The feed body is capped at 64 KiB.
                    CopyLimited(stream, buffer, 65536, token, null);
                    var serializer = new JavaScriptSerializer { MaxJsonLength = 65536 };
                    var release = serializer.Deserialize<UpdateRelease>(Encoding.UTF8.GetString(buffer.ToArray()));
                    if (release == null) throw new Exception("更新信息为空。");
                    release.Validate();
                    return release;
                }
            }
        }

        /// <summary>
        /// Exactly limit bytes pass; the chunk that crosses it throws before it is written. With
        /// limit 65536, a 65536-byte read passes and one more byte fails at 65537.
        /// </summary>
        public static void CopyLimited(Stream input, Stream output, long limit, CancellationToken token, Action<long> progress)
        {
            var buffer = new byte[65536]; long total = 0;
            while (true)
            {
                token.ThrowIfCancellationRequested();
                int count = input.Read(buffer, 0, buffer.Length);
                if (count == 0) break;
                total += count;
                if (total > limit) throw new Exception("更新文件超过允许大小。");
                output.Write(buffer, 0, count);
                if (progress != null) progress(total);
            }
            token.ThrowIfCancellationRequested();
        }
        public static void Verify(string file, UpdateRelease release)
        {
            release.Validate();
            // Exact string comparison against the release's lowercase hex hash.
            if (new FileInfo(file).Length != release.bytes || Core.Hash(file) != release.sha256) throw new Exception("更新文件校验失败，未执行安装。");
            var version = FileVersionInfo.GetVersionInfo(file).FileVersion;
            if (new Version(version) != new Version(release.version + ".0")) throw new Exception("安装包版本与更新信息不一致。");
        }
        public static string Download(UpdateRelease release, CancellationToken token, Action<long> progress)
        {
            release.Validate(); token.ThrowIfCancellationRequested();
            string folder = Path.Combine(Core.DataRoot, "updates");
            Directory.CreateDirectory(folder);
            // The hash in the name means a cached file is only ever reused for the same release
            // record.
            string final = Path.Combine(folder, "SteamWebProxy-Setup-" + release.version + "-" + release.sha256 + ".exe");
            if (File.Exists(final))
            {
                // A cached installer is reused only if it still verifies; otherwise it is deleted
                // and downloaded again.
                try { Verify(final, release); return final; } catch { File.Delete(final); }
            }
            // Unique per attempt; CreateNew refuses to overwrite an existing file.
            string partial = final + ".partial-" + Guid.NewGuid().ToString("N");
            try
            {
                var request = Request(release.setupUrl);
                using (token.Register(request.Abort))
                using (var response = (HttpWebResponse)request.GetResponse())
                {
                    // ContentLength is -1 when the length is unknown, and then the length check is
                    // skipped.
                    if (response.StatusCode != HttpStatusCode.OK || (response.ContentLength >= 0 && response.ContentLength != release.bytes)) throw new Exception("更新下载响应无效。");
                    // A longer body hits the byte limit, and a shorter one fails in Verify.
                    using (var stream = response.GetResponseStream())
                    using (var output = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        CopyLimited(stream, output, release.bytes, token, progress);
                }
                token.ThrowIfCancellationRequested();
                Verify(partial, release);
                token.ThrowIfCancellationRequested();
                // File.Move throws if the final file already exists; the finally block then
                // removes the partial file.
                File.Move(partial, final);
                return final;
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
    }
    public static class DependencyHashes
    {
        /// <summary>
        /// Exact, case-sensitive name match; any other name throws.
        /// </summary>
        public static string Get(string name)
        {
            switch (name)
            {
                case "ProxiFyreSetup.exe": return "afaf3ac8a2069f9653adb1b4a63b31d1edd8aa109ccdc367cf0d4462e78f5027";
                case "mihomo.exe": return "ca0a04512cf89e70722fb80696a3a6a1ea0a0cbb94e4d1c78304f1cbdd1f49bb";
            }
            throw new ArgumentException("Unknown payload");
        }
    }
}
