/*
 * Tests that state what SteamOffline and the update code must do. ChangeMode must change
 * WantsOfflineMode only for one account's block in loginusers.vdf, keeping the file's line
 * endings, and must refuse any text it cannot edit that way. Launch and Shutdown are run against a
 * steam.exe copied into a temporary folder, and the loginusers.vdf beside it is expected to flip
 * and then return to its first text. The update tests expect Validate to reject any single field
 * out of rule, CopyLimited to stop one byte past its limit, Verify to check size, hash and file
 * version, and Download to return a verified file already in its cache.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace SteamWebProxy.Tests
{
    public class SteamTests : Isolated
    {
        /// <summary>
        /// Two accounts with LF line endings: the first is MostRecent and has WantsOfflineMode 0,
        /// and the second has no WantsOfflineMode line at all.
        /// </summary>
        const string Users = "\"users\"\n{\n\t\"1\"\n\t{\n\t\t\"AccountName\"\t\t\"alice\"\n\t\t\"RememberPassword\"\t\t\"1\"\n\t\t\"MostRecent\"\t\t\"1\"\n\t\t\"WantsOfflineMode\"\t\t\"0\"\n\t}\n"
            + "\t\"2\"\n\t{\n\t\t\"AccountName\"\t\t\"bob\"\n\t\t\"RememberPassword\"\t\t\"1\"\n\t}\n}\n";

        [Fact]
        public void ChangeModeSplicesOrInsertsForTheChosenAccount()
        {
            // With no auto-login user, the MostRecent account is edited, and only its one value
            // changes.
            Assert.Equal(Users.Replace("\"WantsOfflineMode\"\t\t\"0\"", "\"WantsOfflineMode\"\t\t\"1\""), SteamOffline.ChangeMode(Users, null, true));
            // With no MostRecent flag, AutoLoginUser picks bob, whose missing field is added with the file's CRLF.
            string crlf = Users.Replace("\"MostRecent\"\t\t\"1\"", "\"MostRecent\"\t\t\"0\"").Replace("\n", "\r\n");
            Assert.Equal(crlf.Replace("\"bob\"\r\n\t\t\"RememberPassword\"\t\t\"1\"\r\n\t}", "\"bob\"\r\n\t\t\"RememberPassword\"\t\t\"1\"\r\n\t\t\"WantsOfflineMode\"\t\t\"1\"\r\n\t}"), SteamOffline.ChangeMode(crlf, "BOB", true));
        }

        /// <summary>
        /// Each row must be refused: no users block, an auto-login user who is not in the file, a
        /// MostRecent account with only that field, a second key differing only in case, and text
        /// cut off inside a value.
        /// </summary>
        [Theory]
        [InlineData("\"config\"\n{\n}\n", "alice")]
        [InlineData("\"users\"\n{\n\t\"1\"\n\t{\n\t\t\"AccountName\"\t\t\"alice\"\n\t}\n}\n", "nobody")]
        [InlineData("\"users\"\n{\n\t\"1\"\n\t{\n\t\t\"MostRecent\"\t\t\"1\"\n\t}\n}\n", null)]
        [InlineData("\"users\"\n{\n\t\"1\"\n\t{\n\t\t\"MostRecent\"\t\t\"1\"\n\t\t\"RememberPassword\"\t\t\"1\"\n\t\t\"wantsofflinemode\"\t\t\"0\"\n\t\t\"WantsOfflineMode\"\t\t\"0\"\n\t}\n}\n", null)]
        [InlineData("\"users\"\n{\n\t\"1\"\n\t{\n\t\t\"MostRecent\"\t\t\"1\n", null)]
        public void ChangeModeRefusesWhatItCannotEditSafely(string text, string autoLoginUser)
        {
            Assert.Throws<Exception>(() => SteamOffline.ChangeMode(text, autoLoginUser, true));
        }

        /// <summary>
        /// Launch must throw while Steam is running, so each Launch follows a Shutdown. An offline
        /// start must flip the flag and leave one .bak file, and an online start must give back the
        /// text byte for byte. The sleeps give the started process time to come up before Launch or
        /// IsRunning looks for it.
        /// </summary>
        [Fact]
        public void LaunchRestartsTheStandInInTheChosenMode()
        {
            string folder = NewFolder(), exe = Path.Combine(folder, "steam.exe"), users = Path.Combine(folder, "config", "loginusers.vdf");
            Directory.CreateDirectory(Path.Combine(folder, "config")); File.Copy(Path.Combine(Here, "steam", "steam.exe"), exe); File.WriteAllText(users, Users);
            Process.Start(exe).Dispose();
            Thread.Sleep(500);
            Assert.Throws<Exception>(() => SteamOffline.Launch(exe, true));
            SteamOffline.Shutdown(exe); SteamOffline.Launch(exe, true);
            Assert.Contains("\"WantsOfflineMode\"\t\t\"1\"", File.ReadAllText(users));
            Assert.Single(Directory.GetFiles(Path.Combine(folder, "config"), "*.bak"));
            Thread.Sleep(500);
            Assert.True(SteamOffline.IsRunning());
            SteamOffline.Shutdown(exe); SteamOffline.Launch(exe, false);
            Assert.Equal(Users, File.ReadAllText(users));
            SteamOffline.Shutdown(exe);
        }
    }

    public class UpdateTests : Isolated
    {
        /// <summary>
        /// Builds a release that passes Validate as version 1.4.0, with a setup URL under a folder
        /// named for that version.
        /// </summary>
        static UpdateRelease Release(string version, long bytes, string sha256) => new UpdateRelease { product = "SteamWebProxy", version = version, bytes = bytes, sha256 = sha256, setupUrl = "https://updates.example/downloads/desktop/steam-web-proxy/" + version + "/SteamWebProxy-Setup-" + version + ".exe" };

        /// <summary>
        /// Each row breaks one field of a release that passes: another product, a version with a
        /// leading zero, a URL outside the versioned folder, 1023 bytes where 4096 passes, an
        /// uppercase hash where 64 lowercase characters pass, or notes of 2001 characters.
        /// </summary>
        [Theory]
        [InlineData("product", "Other")]
        [InlineData("version", "1.04.0")]
        [InlineData("setupUrl", "https://updates.example/SteamWebProxy-Setup-1.4.0.exe")]
        [InlineData("bytes", 1023L)]
        [InlineData("sha256", "AFAF3AC8A2069F9653ADB1B4A63B31D1EDD8AA109CCDC367CF0D4462E78F5027")]
        [InlineData("notes", null)]
        public void ValidateRefusesAnyFieldOutOfRule(string field, object value)
        {
            var release = Release("1.4.0", 4096, new string('a', 64));
            Assert.Equal(new Version(1, 4, 0), release.Validate());
            // The public field is set by name; a null row value stands for the 2001-character
            // notes.
            typeof(UpdateRelease).GetField(field).SetValue(release, value ?? new string('x', 2001));
            Assert.Throws<Exception>(() => release.Validate());
        }

        [Fact]
        public void CopyLimitedStopsPastTheLimit()
        {
            var output = new MemoryStream();
            // A source exactly as long as the limit is copied in full; the next call, one byte
            // over, must throw.
            Updates.CopyLimited(new MemoryStream(new byte[10]), output, 10, CancellationToken.None, null);
            Assert.Equal(10, output.Length);
            Assert.Throws<Exception>(() => Updates.CopyLimited(new MemoryStream(new byte[10]), new MemoryStream(), 9, CancellationToken.None, null));
        }

        [Fact]
        public void VerifyChecksSizeHashAndFileVersion()
        {
            // The program serves as the installer, so its own length and hash pass. The 1.4.0 case
            // failing means the file's version must be 1.3.0 and equal the release's.
            long bytes = new FileInfo(Program).Length; string hash = Core.Hash(Program);
            Updates.Verify(Program, Release("1.3.0", bytes, hash));
            Assert.Throws<Exception>(() => Updates.Verify(Program, Release("1.4.0", bytes, hash)));
            Assert.Throws<Exception>(() => Updates.Verify(Program, Release("1.3.0", bytes + 1, hash)));
            Assert.Throws<Exception>(() => Updates.Verify(Program, Release("1.3.0", bytes, new string('a', 64))));
        }

        [Fact]
        public void DownloadTakesAVerifiedCachedInstaller()
        {
            var release = Release("1.3.0", new FileInfo(Program).Length, Core.Hash(Program));
            // The cache name joins version and hash, so a file saved under it that passes Verify
            // is returned without a download.
            string cached = Path.Combine(Directory.CreateDirectory(Path.Combine(Core.DataRoot, "updates")).FullName, "SteamWebProxy-Setup-1.3.0-" + release.sha256 + ".exe");
            File.Copy(Program, cached, true);
            Assert.Equal(cached, Updates.Download(release, CancellationToken.None, null));
        }
    }
}
